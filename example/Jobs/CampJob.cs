// Job 9: the nomad camp kit (NomadCamp.Register). Each camp piece is built with the Hammer for Coins
// alone, the hearth burns Coins, a camp cache must be empty before it is packed up, and packing the
// camp up with the Hammer hands back the Coins it cost.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class CampJob
{
    public const string Name = "camp";
    public static readonly Vector3 Spot = new Vector3(4000f, 30f, 40f);
    public static readonly string[] Kit = { "Solrenia_DvergrCampFloor", "Solrenia_DvergrCampWall", "Solrenia_DvergrCampRoof",
        "Solrenia_DvergrCampBed", "Solrenia_DvergrCampHearth", "Solrenia_DvergrCampCache" };

    public static IEnumerable<string> Play()
    {
        GameWorld.Start();
        Player player = GameWorld.Player;
        GameWorld.TakeAll("Coins");
        GameWorld.Give("Coins", 80);
        var camp = new List<GameObject>();
        try
        {
            for (int i = 0; i < Kit.Length; i++)
            {
                GameObject piece = Place(Kit[i], i);
                if (!piece) { yield return $"{Kit[i]}: not placed, \"{GameWorld.LastMessage()}\""; continue; }
                camp.Add(piece);
                yield return $"{piece.GetComponent<Piece>().m_name} placed, {GameWorld.Count("Coins")} Coins left";
            }
            var hearth = camp.Select(piece => piece.GetComponent<Fireplace>()).FirstOrDefault(fire => fire);
            if (hearth) yield return $"Coin hearth burns {hearth.m_fuelItem.m_itemData.m_shared.m_name}, {hearth.m_secPerFuel} s each";

            // The mistake: packing up the cache with Wood still inside.
            var cache = camp.FirstOrDefault(piece => piece.GetComponent<Container>());
            if (cache)
            {
                GameWorld.Give("Wood", 5);
                cache.GetComponent<Container>().Interact(player, false, false);
                LongshipJob.Stow("Wood", 5, cache.GetComponent<Container>().GetInventory());
                yield return $"Pack up the cache holding Wood: {Dismantle(cache)}, \"{GameWorld.LastMessage()}\"";
                cache.GetComponent<Container>().GetInventory().RemoveAll();
            }
            foreach (var piece in camp)
                yield return $"Pack up the {piece.GetComponent<Piece>().m_name}: {Dismantle(piece)}, \"{GameWorld.LastMessage()}\", {GameWorld.Count("Coins")} Coins";
        }
        finally
        {
            foreach (var piece in camp) if (piece) GameWorld.Scene.Destroy(piece);
            GameWorld.TakeAll("Coins");
            GameWorld.TakeAll("Wood");
        }
    }

    // The camp stands in a row.
    public static GameObject Place(string piece, int slot) => CraftingJob.Place(piece, Spot + new Vector3(4f * slot, 0f, 0f));

    // The camp pieces are low: the player aims at their foot.
    public static bool Dismantle(GameObject piece)
    {
        GameWorld.Player.transform.position = piece.transform.position + new Vector3(0f, 0f, -2f);
        return GameWorld.Dismantle(piece, 0f) && !piece;
    }
}
