/*
 * Checks Dvergr workshop pieces bought with Coins. It covers crafters acting as their stations
 * with a paid second level, a Dvergr paid for, upgraded and refunded what it cost, camp pieces,
 * and two guest cases where a refund request waits offline. AsGuest builds a client ZNet and a
 * guest Player in the same process, makes both current, and hands play a connect action. AsHost
 * makes the host current for a moment inside that. BuildAgain has the guest press build so any
 * waiting refund request goes out first. Each case clears Coins at the end, and the guest cases
 * restore the host ZNet and player.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class WorkshopTests
{
    [Fact]
    public void CraftersActAsTheirStationsAndTakeCoinsForALevel()
    {
        var lines = CraftingJob.Play().ToList();
        foreach (var (name, station) in new[] { ("Dvergr Crafter", "$piece_piece_workbench"), ("Dvergr Smith", "$piece_forge"), ("Dvergr Master Smith", "$piece_blackforge") })
        {
            // Each crafter reports its native station at level 1 when built and at level 2 after
            // its 250-Coin upgrade.
            Assert.Contains(lines, line => line.StartsWith($"{name} built for ") && line.EndsWith($"used True, current station {station} level 1"));
            Assert.Contains($"  {name} now level 2, 250 Coins left", lines);
        }
        Assert.Equal(3, lines.Count(line => line.StartsWith("  beside it a native ") && line.EndsWith("_ext1: level 1; a Dvergr one: level 2")));
        Assert.Equal(3, lines.Count(line => line == "  offer: \"Raise the crafting level to 2 for 250 Coins?\" yes: \"Dvergr crafting level upgraded.\""));
        // A second offer is taken but buys nothing: the level stays 2 and the Coins stay at 250.
        Assert.Equal(3, lines.Count(line => line == "  offer again: taken True, \"This Dvergr is fully upgraded.\", level 2, 250 Coins left"));
    }

    [Fact]
    public void ADvergrIsPaidUsedAndRefundedWhatItCost()
    {
        var lines = BuildJob.Play().ToList();
        // Traced: 249 Coins place nothing; 500 place the piece for 250, and the 250 upgrade leaves
        // 0; dismantling returns 500, the placement and upgrade together.
        Assert.Equal(new[]
        {
            "Build with 249 Coins: placed False, \"Carry 250 Coins in your backpack to build this.\"",
            "Build with 500 Coins: placed Dvergr Crafter, 250 Coins left, payment pending False",
            "Used: True, current station True",
            "Offered Coins: \"Raise the crafting level to 2 for 250 Coins?\" yes: \"Dvergr crafting level upgraded.\", level 2, 0 Coins left",
            "Dismantled: True, \"Returned 500 Coins.\", 500 Coins in the backpack",
            "The piece reads as refunded True, still standing False",
        }, lines);
    }

    [Fact]
    public void CampPiecesCostCoinsAndPackUpForThem()
    {
        var lines = CampJob.Play().ToList();
        Assert.Contains("Camp cache placed, 0 Coins left", lines);
        Assert.Contains("Coin hearth burns $item_coins, 600 s each", lines);
        Assert.Contains("Pack up the cache holding Wood: False, \"Empty the camp cache before dismantling it.\"", lines);
        // An emptied cache packs up for 15 Coins back, while one still holding Wood is refused.
        Assert.Contains("Pack up the Camp cache: True, \"Returned 15 Coins.\", 80 Coins", lines);
    }

    // A Dvergr built free (no placement cost) and then upgraded refunds only its upgrade.
    [Fact]
    public void AFreeDvergrRefundsItsUpgrade()
    {
        GameWorld.Start();
        GameWorld.TakeAll("Coins");
        GameWorld.Give("Coins", 500);
        // With no placement cost the Dvergr is placed for nothing, so 500 Coins remain. The flag
        // is cleared before the offer so that the upgrade is paid.
        GameWorld.Player.m_noPlacementCost = true;
        GameObject crafter = null;
        try
        {
            crafter = CraftingJob.Place(BuildJob.Piece, BuildJob.Spot);
            GameWorld.Player.m_noPlacementCost = false;
            CraftingJob.Offer(crafter.GetComponent<CraftingStation>());
            Assert.Equal(250, GameWorld.Count("Coins"));
            Assert.True(GameWorld.Dismantle(crafter));
            Assert.Equal("Returned 250 Coins.", GameWorld.LastMessage());
            // Only the 250 upgrade comes back: 500 - 250 + 250 = 500.
            Assert.Equal(500, GameWorld.Count("Coins"));
        }
        finally
        {
            GameWorld.Player.m_noPlacementCost = false;
            if (crafter) GameWorld.Scene.Destroy(crafter);
            GameWorld.TakeAll("Coins");
        }
    }

    // A guest's dismantle request waits offline while the host dismantles the same Dvergr for its
    // refund; the host's world then reloads, and the ledger read back from its file refuses the
    // guest's request when it arrives.
    [Fact]
    public void ASecondRefundIsRefusedByTheReloadedLedger()
    {
        GameObject crafter = Placed();
        ZoneSystem world = ZoneSystem.instance;
        try
        {
            AsGuest((guest, connect) =>
            {
                // ZNet.instance is still the offline client, so the guest's remove leaves the
                // Dvergr standing.
                crafter.GetComponent<WearNTear>().Remove();
                Assert.True(crafter);
                AsHost(() =>
                {
                    // The host dismantles first and gets back the 250 Coins that placement cost.
                    Assert.True(GameWorld.Dismantle(crafter));
                    Assert.Equal(("Returned 250 Coins.", 250), (GameWorld.LastMessage(), GameWorld.Count("Coins")));
                    GameWorld.LoadZones();
                });
                connect();
                // BuildAgain tops the guest up to 250 Coins; the refused request adds nothing, so
                // 250 stay, and no pending key is left on the guest.
                Assert.Equal(250, BuildAgain(guest));
                Assert.Equal("This Dvergr is unavailable.", GameWorld.LastMessage());
                Assert.DoesNotContain(guest.m_customData.Keys, key => key.EndsWith("/pending"));
            });
        }
        finally
        {
            ZoneSystem.instance = world;
            if (crafter) GameWorld.Scene.Destroy(crafter);
            GameWorld.TakeAll("Coins");
        }
    }

    // The guest's refund arrives while its character can't be saved, so the host's answer is lost;
    // the resent request gets the same answer, and the Coins come back once.
    [Fact]
    public void AResentRequestGetsItsFirstAnswer()
    {
        GameObject crafter = Placed();
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        // The character's .fch save file is replaced by a directory of the same name, so saving
        // the guest's character fails.
        string file = Path.Combine(Utils.GetSaveDataPath(profile.m_fileSource), profile.GetFilename() + ".fch");
        try
        {
            AsGuest((guest, connect) =>
            {
                crafter.GetComponent<WearNTear>().Remove();
                File.Delete(file);
                Directory.CreateDirectory(file);
                connect();
                // The first answer is lost with the failed save: the guest keeps 250, although the
                // host has already removed the Dvergr.
                Assert.Equal(250, BuildAgain(guest));
                Assert.False(crafter);
                Directory.Delete(file);
                // With the file free again the guest already holds 250, so BuildAgain adds none;
                // the resent request's 250 refund makes 500, not 750.
                Assert.Equal(500, BuildAgain(guest));
                Assert.Equal("Returned 250 Coins.", GameWorld.LastMessage());
            });
        }
        finally
        {
            if (Directory.Exists(file)) Directory.Delete(file);
            if (crafter) GameWorld.Scene.Destroy(crafter);
            GameWorld.TakeAll("Coins");
        }
    }

    static GameObject Placed()
    {
        GameWorld.Start();
        GameWorld.TakeAll("Coins");
        GameWorld.Give("Coins", 250);
        // Placing spends the 250 Coins given.
        GameObject crafter = CraftingJob.Place(BuildJob.Piece, BuildJob.Spot);
        Assert.NotNull(crafter);
        return crafter;
    }

    // A guest joins in the same process as a client peer, at first offline; connect() links it to
    // the host. Each guest is a new character with its own player id.
    static long guests = 8003;
    static void AsGuest(System.Action<Player, System.Action> play)
    {
        ZNet host = ZNet.instance;
        ZNet client = new GameObject("_ZNetClient").AddComponent<ZNet>();
        client.m_uid = 8003;
        // The client shares the host's world and becomes ZNet.instance, so code that reads it sees
        // the client until this method restores the host.
        client.m_world = host.m_world;
        ZNet.instance = client;
        Player guest = Object.Instantiate(GameWorld.Find("Player"), GameWorld.Player.transform.position, Quaternion.identity).GetComponent<Player>();
        guest.m_nview.GetZDO().Set("playerID", guests++);
        Player.m_localPlayer = guest;
        ZNetPeer atHost = null;
        try
        {
            play(guest, () =>
            {
                (atHost, _) = ZNet.Connect(host, client);
                atHost.m_characterID = guest.m_nview.GetZDO().m_uid;
            });
        }
        finally
        {
            (ZNet.instance, Player.m_localPlayer) = (host, GameWorld.Player);
            // The current ZNet and player are restored first, then the peer is dropped from the
            // host and the guest objects are destroyed, so later cases find the host as before.
            host.m_peers.Remove(atHost);
            GameWorld.Scene.Destroy(guest.gameObject);
            Object.Destroy(client.gameObject);
        }
    }

    static void AsHost(System.Action play)
    {
        // The guest's pair is saved and restored in finally, so play cannot leave the host
        // current.
        var guest = (ZNet.instance, Player.m_localPlayer);
        (ZNet.instance, Player.m_localPlayer) = (GameWorld.Net, GameWorld.Player);
        try { play(); } finally { (ZNet.instance, Player.m_localPlayer) = guest; }
    }

    // The guest presses build with Coins enough; a waiting request is sent first and holds the
    // build back. Answers the Coins the guest then carries.
    static int BuildAgain(Player guest)
    {
        Inventory bag = guest.GetInventory();
        // Coins are added only below 250, so a guest who still holds them is not topped up twice.
        if (bag.CountItems("$item_coins") < 250) bag.AddItem("Coins", 250, 1, 0, 0, "");
        guest.m_buildPiece = GameWorld.Scene.GetPrefab(BuildJob.Piece).GetComponent<Piece>();
        guest.m_placementPoint = BuildJob.Spot;
        // Placement is updated once at BuildJob.Spot with the Dvergr piece selected, and the Coins
        // counted after it show whether a refund arrived.
        guest.UpdatePlacement(true, Time.deltaTime);
        return bag.CountItems("$item_coins");
    }
}
