// Job 6: build investment. A Dvergr piece costs Coins from the backpack when placed with the Hammer;
// the host's ledger (WorkshopExchange, WorkshopLedger) commits the payment, after which the piece can
// be used. Its upgrade is paid the same way, and dismantling it refunds what it cost, once.
using System.Collections.Generic;
using UnityEngine;

public static class BuildJob
{
    public const string Name = "build";
    public const string Piece = "Solrenia_DvergrCrafter";
    public static readonly Vector3 Spot = new Vector3(4000f, 30f, 20f);

    public static IEnumerable<string> Play()
    {
        GameWorld.Start();
        Player player = GameWorld.Player;
        GameWorld.TakeAll("Coins");

        // The mistake first: too few Coins in the backpack.
        GameWorld.Give("Coins", 249);
        GameObject refused = CraftingJob.Place(Piece, Spot);
        yield return $"Build with {GameWorld.Count("Coins")} Coins: placed {(bool)refused}, \"{GameWorld.LastMessage()}\"";

        GameWorld.Give("Coins", 251);
        GameObject crafter = CraftingJob.Place(Piece, Spot);
        if (!crafter) { yield return $"Build with 500 Coins failed: \"{GameWorld.LastMessage()}\""; yield break; }
        try
        {
            ZDO site = crafter.GetComponent<ZNetView>().GetZDO();
            var station = crafter.GetComponent<CraftingStation>();
            yield return $"Build with 500 Coins: placed {crafter.GetComponent<Piece>().m_name}, {GameWorld.Count("Coins")} Coins left, payment pending {site.GetBool("solrenia.dvergr.placementPending")}";
            yield return $"Used: {station.Interact(player, false, false)}, current station {player.GetCurrentCraftingStation() == station}";
            yield return $"Offered Coins: {CraftingJob.Offer(station)}, level {station.GetLevel()}, {GameWorld.Count("Coins")} Coins left";
            yield return $"Dismantled: {GameWorld.Dismantle(crafter)}, \"{GameWorld.LastMessage()}\", {GameWorld.Count("Coins")} Coins in the backpack";
            yield return $"The piece reads as refunded {site.GetBool("solrenia.dvergr.coinsRefunded")}, still standing {(bool)crafter}";
        }
        finally
        {
            if (crafter) GameWorld.Scene.Destroy(crafter);
            GameWorld.TakeAll("Coins");
        }
    }
}
