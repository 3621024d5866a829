using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

public class RoggiTests
{
    [Fact]
    public void RoggiIsSeatedOnceAtTheStartStonesGuidesFirstThenTrades()
    {
        var lines = RoggiJob.Play().ToList();
        Assert.Contains("Load the world, walk to the start stones at (3000.00, 30.00, 0.00): 1 Roggi in the world", lines);
        Assert.Contains("Roggi sits 12.0 m from the stones, facing them 0° off, bench True, persistent True, piece False", lines);
        Assert.Contains("Seated: hip 0.50 m above his seat, thighs 9° from level, shins 9° from upright", lines);
        Assert.Contains(lines, line => line.StartsWith("Use Roggi: True, guide \"Roggi’s guide to Dvergr Allies\"") && line.EndsWith("store closed"));
        Assert.Contains("Use Roggi again: True, no guide, store open: 1 Hammer 8, 10 Wood 32, 10 Stone 25, 5 DeerHide 36, 1 TrophyDeer 20", lines);
        Assert.Contains("Buy 10 Wood with 40 Coins: bag holds 10 Wood, 8 Coins", lines);
        Assert.Contains("Buy 10 Wood again: bag holds 10 Wood, 8 Coins", lines);
        Assert.Contains(lines, line => line.StartsWith("Alternate + use Roggi: True, guide") && line.EndsWith("store closed"));
        Assert.Contains("Load the world again: 1 Roggi in the world", lines);
        Assert.Contains(lines, line => line.StartsWith("Use the reloaded Roggi: True, no guide, store open"));
    }

    // With no player near the start stones their zone stays unloaded and no Roggi is seated; he
    // is seated once a player comes, and once gone he is not seated again in that world.
    [Fact]
    public void RoggiWaitsForTheStartZoneAndIsSeatedOncePerWorld() => AtTheStones(visitor =>
    {
        visitor.transform.position = GameWorld.StartStones + new Vector3(300f, 0f, 0f);
        GameWorld.LoadZones();
        RoggiJob.Frame();
        Assert.Equal(0, RoggiJob.Count());
        visitor.transform.position = GameWorld.StartStones;
        // The next attempt comes half a second later.
        Thread.Sleep(550);
        RoggiJob.Frame();
        Assert.Equal(1, RoggiJob.Count());
        GameWorld.Scene.Destroy(RoggiJob.Seated());
        Thread.Sleep(550);
        RoggiJob.Frame();
        Assert.Equal(0, RoggiJob.Count());
    });

    // The guide is each character's own: a second newcomer gets it on its first use while the
    // first one trades; a held use opens nothing.
    [Fact]
    public void EachNewCharacterGetsTheGuideOnItsFirstUseOnly() => AtTheStones(first =>
    {
        GameWorld.LoadZones();
        RoggiJob.Frame();
        GameObject roggi = RoggiJob.Seated();
        Assert.StartsWith("guide", UseAndShown(roggi));
        Assert.StartsWith("no guide, store open", UseAndShown(roggi));
        StoreGui.instance.Hide();
        Player second = RoggiJob.Arrive();
        try
        {
            Assert.False(roggi.GetComponent<Trader>().Interact(second, true, false));
            Assert.Equal("no guide, store closed", RoggiJob.Shown());
            string shown = UseAndShown(roggi);
            Assert.True(shown.StartsWith("guide") && shown.EndsWith("store closed"), shown);
            Assert.StartsWith("no guide, store open", UseAndShown(roggi));
        }
        finally { GameWorld.Scene.Destroy(second.gameObject); }
    });

    // A new character stands at the start stones of a world that loads in the play; afterwards
    // Roggi leaves the world and the shared world comes back.
    static void AtTheStones(System.Action<Player> play)
    {
        GameWorld.Start();
        ZoneSystem shared = ZoneSystem.instance;
        Player visitor = RoggiJob.Arrive();
        try { play(visitor); }
        finally { RoggiJob.Leave(visitor, RoggiJob.Seated(), shared); }
    }

    static string UseAndShown(GameObject roggi)
    {
        Assert.True(RoggiJob.Use(roggi, false));
        return RoggiJob.Shown();
    }
}
