/*
 * Checks the expedition longship bought with Coins. The full play buys it for 1600 Coins, stows
 * cargo, takes the crew below and back, and shows a client the same cargo. The smaller cases cover
 * a refused purchase, cargo that survives a reload from the ship's ZDO, and the hatch and ladder
 * round trip. Bought starts the world and buys a ship, and each case removes its ship when it
 * ends.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class LongshipTests
{
    [Fact]
    public void LongshipIsBoughtStowsCargoAndCarriesTheCrewBelowAndAcrossPeers()
    {
        var lines = LongshipJob.Play().ToList();
        // The expected hull reads 300 against a stock longship's 100, and the cargo grid is 8 wide
        // by 6 high.
        Assert.Contains("Build with 1600 Coins: placed Dvergr Expedition Longship facing 90°, 0 Coins left", lines);
        Assert.Contains("Hull health 300 (stock longship 100)", lines);
        Assert.Contains(lines, line => line.StartsWith("Cargo open: True, \"Expedition cargo\" 8x6"));
        Assert.Contains(lines, line => line.StartsWith("Moved 30 Wood into the cargo: True"));
        Assert.Contains("Client's view of the ship: owner False, cargo holds 30 Wood", lines);
        // Two lines must each show the crew set back exactly onto the reloaded ship's deck arrival
        // point.
        Assert.Equal(2, lines.Count(line => line.Contains("back on deck 0.00 m from the reloaded ship's deck arrival")));
        Assert.Equal(2, lines.Count(line => line.EndsWith("cargo holds 30 Wood") && line.Contains("reloaded")));
    }

    [Fact]
    public void TooFewCoinsBuyNoShipAndKeepTheCoins()
    {
        GameWorld.Start();
        GameWorld.TakeAll("Coins");
        GameWorld.Give("Coins", 1599);
        try
        {
            // 1599 Coins, one short of the price, buy nothing and leave every Coin in place.
            Assert.Null(LongshipJob.Buy());
            Assert.Equal(1599, GameWorld.Count("Coins"));
            Assert.Equal("Carry 1600 Coins in your backpack to build this.", GameWorld.LastMessage());
        }
        finally { GameWorld.TakeAll("Coins"); }
    }

    [Fact]
    public void CargoStaysInTheShipZdoAcrossAReload()
    {
        GameObject ship = Bought();
        try
        {
            GameWorld.Give("Wood", 12);
            // The cargo is opened through the hatch first; Stow then moves 12 Wood into it.
            LongshipJob.Hatch(ship).Use.Interact(GameWorld.Player, false, true);
            Assert.True(LongshipJob.Stow("Wood", 12, LongshipJob.Cargo(ship)));
            // Unload hands back the ship's ZDO and CreateObject builds a new ship from it, so the
            // Wood found next can only come from data kept in the ZDO.
            ship = GameWorld.Scene.CreateObject(LongshipJob.Unload(ship));
            var wood = LongshipJob.Cargo(ship).GetAllItems().Single();
            // The stack keeps both its count of 12 and its slot (7, 5), the far corner of the 8x6
            // cargo grid.
            Assert.Equal((12, new Vector2i(7, 5)), (wood.m_stack, wood.m_gridPos));
        }
        finally { LongshipJob.Remove(ship); GameWorld.TakeAll("Wood"); }
    }

    [Fact]
    public void HatchTakesOnlyANearbyPlayerBelowAndTheLadderBringsHimBack()
    {
        GameObject ship = Bought();
        Player player = GameWorld.Player;
        try
        {
            LongshipJob.Stamp(ship);
            var (hatch, hatchAt) = LongshipJob.Hatch(ship);
            LongshipJob.Walk(player, hatchAt + new Vector3(6f, 0f, 0f));
            // From 6 m away the hatch refuses the player with a message and does not move him.
            hatch.Interact(player, false, false);
            Assert.False(player.IsTeleporting());
            Assert.Equal("The expedition hatch is unavailable. Try again in a moment.", GameWorld.LastMessage());

            LongshipJob.Walk(player, hatchAt);
            Assert.True(hatch.Interact(player, false, false));
            LongshipJob.Arrive(player);
            // The test expects the arrival height 4200.25 to two decimal places.
            Assert.Equal(4200.25f, player.transform.position.y, 2);
            // Far below, the ship's zone unloads; the way back is found from its ZDO alone.
            ZDO zdo = LongshipJob.Unload(ship);
            var (ladder, ladderAt) = LongshipJob.Ladder(player);
            LongshipJob.Walk(player, ladderAt);
            Assert.True(ladder.Interact(player, false, false));
            LongshipJob.Arrive(player);
            // The ship is rebuilt from its ZDO only after the player arrives, and he must stand
            // within 0.01 m of its deck arrival point.
            ship = GameWorld.Scene.CreateObject(zdo);
            Assert.True(Vector3.Distance(player.transform.position, ship.transform.TransformPoint(LongshipJob.DeckArrival)) < 0.01f);
        }
        finally { LongshipJob.Remove(ship); }
    }

    static GameObject Bought()
    {
        GameWorld.Start();
        GameWorld.TakeAll("Coins");
        GameWorld.Give("Coins", 1600);
        GameObject ship = LongshipJob.Buy();
        Assert.NotNull(ship);
        // Buying takes exactly the 1600 Coins given and leaves none.
        Assert.Equal(0, GameWorld.Count("Coins"));
        return ship;
    }
}
