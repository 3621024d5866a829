// Job 5: the crafting Dvergr. The player builds the Crafter, the Smith and the Master Smith with the
// Hammer for Coins; using each makes it the player's crafting station (workbench, forge, black
// forge), and offering Coins from the hotbar raises its crafting level by one for 250 Coins, up to
// its highest level.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static class CraftingJob
{
    public const string Name = "crafting";
    public static readonly Vector3 Spot = new Vector3(4000f, 30f, 0f);
    public static readonly (string Piece, int Price, string Extension)[] Crafters =
        { ("Solrenia_DvergrCrafter", 250, "piece_workbench_ext1"), ("Solrenia_DvergrSmith", 500, "forge_ext1"), ("Solrenia_DvergrMasterSmith", 1000, "blackforge_ext1") };

    public static IEnumerable<string> Play()
    {
        GameWorld.Start();
        Player player = GameWorld.Player;
        var built = new List<GameObject>();
        try
        {
            for (int i = 0; i < Crafters.Length; i++)
            {
                var (name, price, extension) = Crafters[i];
                GameWorld.TakeAll("Coins");
                GameWorld.Give("Coins", price + 500);
                GameObject crafter = Place(name, Spot + new Vector3(20f * i, 0f, 0f));
                if (!crafter) { yield return $"{name}: not placed, \"{GameWorld.LastMessage()}\""; continue; }
                built.Add(crafter);
                var station = crafter.GetComponent<CraftingStation>();
                bool used = station.Interact(player, false, false);
                yield return $"{crafter.GetComponent<Piece>().m_name} built for {price} Coins: used {used}, current station {player.GetCurrentCraftingStation()?.m_name} level {station.GetLevel()}";
                // Station extensions beside it: a native one, and a Dvergr one as an older world holds.
                GameObject native = GameWorld.Spawn(extension, crafter.transform.position + Vector3.right);
                int withNative = station.GetLevel();
                GameObject legacy = GameWorld.Spawn("Solrenia_DvergrUpgrade_" + extension, crafter.transform.position + Vector3.left);
                yield return $"  beside it a native {extension}: level {withNative}; a Dvergr one: level {station.GetLevel()}";
                GameWorld.Scene.Destroy(native);
                GameWorld.Scene.Destroy(legacy);
                yield return $"  offer: {Offer(station)}";
                yield return $"  {station.GetHoverName()} now level {station.GetLevel()}, {GameWorld.Count("Coins")} Coins left";
                // The mistake: offering Coins to a crafter at its highest level.
                yield return $"  offer again: {Offer(station)}, level {station.GetLevel()}, {GameWorld.Count("Coins")} Coins left";
            }
        }
        finally
        {
            foreach (var crafter in built) if (crafter) GameWorld.Scene.Destroy(crafter);
            GameWorld.TakeAll("Coins");
        }
    }

    // The player stands in front of the spot and builds the piece; the engine's first frame then
    // starts its behaviours.
    public static GameObject Place(string piece, Vector3 at)
    {
        GameWorld.Player.transform.position = at + new Vector3(0f, 0f, -2f);
        GameObject placed = GameWorld.Build(piece, at);
        if (placed)
            foreach (var behaviour in placed.GetComponentsInChildren<MonoBehaviour>(true))
                behaviour.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, System.Type.EmptyTypes, null)?.Invoke(behaviour, null);
        return placed;
    }

    // Uses the Coins from the hotbar on the station and answers Yes to the quote.
    public static string Offer(CraftingStation station)
    {
        Player player = GameWorld.Player;
        var coins = player.GetInventory().GetItem("$item_coins");
        bool taken = station.UseItem(player, coins);
        if (UnifiedPopup.m_popups.Count == 0) return $"taken {taken}, \"{GameWorld.LastMessage()}\"";
        var popup = UnifiedPopup.m_popups[UnifiedPopup.m_popups.Count - 1];
        popup.m_yesCallback();
        return $"\"{popup.m_text}\" yes: \"{GameWorld.LastMessage()}\"";
    }
}
