/*
 * Registers six camp pieces on the Hammer, each cloned from a native piece, renamed, moved to
 * Furniture and given a single Coins cost that is not refunded on removal. A piece whose source
 * prefab is missing or has no Piece is skipped with a warning. Clones with a Fireplace burn Coins
 * instead of their usual fuel.
 */
namespace DvergrQuartermaster;

internal static class NomadCamp
{
    internal static void Register()
    {
        // Each entry: clone id, native source prefab, display name, description and Coins cost.
        var coin = DvergrContent.Find("Coins").GetComponent<ItemDrop>();
        (string Id, string Source, string Name, string Description, int Amount)[] kit =
        {
            ("Solrenia_DvergrCampFloor", "wood_floor", "Camp floor",
                "A portable timber floor. Pack it up with the Hammer when you move camp.", 5),
            ("Solrenia_DvergrCampWall", "woodwall", "Camp wall",
                "A portable wall for a sheltered camp.", 6),
            ("Solrenia_DvergrCampRoof", "wood_roof", "Camp roof",
                "A thatched roof for sleeping out on the road.", 8),
            ("Solrenia_DvergrCampBed", "bed", "Camp bed",
                "Claim it as your spawn point. It needs a roof and a nearby fire.", 22),
            ("Solrenia_DvergrCampHearth", "fire_pit", "Coin hearth",
                "Warms your camp and burns Coins. One Coin keeps it lit for ten minutes.", 24),
            ("Solrenia_DvergrCampCache", "piece_chest_wood", "Camp cache",
                "Temporary storage for a camp. Empty it before you pack up.", 15)
        };
        foreach ((string id, string source, string name, string description, int amount) in kit)
        {
            UnityEngine.GameObject sourceObject = DvergrContent.Find(source);
            if (!sourceObject || !sourceObject.GetComponent<Piece>())
            {
                UnityEngine.Debug.LogWarning("[Dvergr Allies] Missing native camp piece " + source + ".");
                continue;
            }
            UnityEngine.GameObject piece = DvergrContent.Clone(id, sourceObject);
            Piece data = piece.GetComponent<Piece>();
            data.m_name = name;
            data.m_description = description;
            data.m_category = Piece.PieceCategory.Furniture;
            // With no crafting station set, placing the piece needs no station nearby.
            data.m_craftingStation = null;
            data.m_resources = new[] { new Piece.Requirement {
                m_resItem = coin, m_amount = amount, m_recover = false
            } };
            piece.AddComponent<DvergrBuildInvestment>();
            if (piece.TryGetComponent(out Fireplace fireplace))
            {
                fireplace.m_fuelItem = coin;
                // 600 seconds per fuel item means one Coin burns for ten minutes.
                fireplace.m_secPerFuel = 600f;
            }
            DvergrContent.AddHammerPiece(piece);
        }
    }
}
