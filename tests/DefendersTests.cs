/*
 * Checks the three paid Dvergr defenders. The full play shows each one built for its Coins, each
 * mage refused until its boss's global key is set, and each defender hitting a 600-health target
 * in turn. Two smaller cases check which key the Ember Mage waits for and that a guard spares
 * friendly characters. Each case starts the shared GameWorld and clears Coins when it ends.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class DefendersTests
{
    [Fact]
    public void DefendersArePaidMagesWaitForTheirBossAndEachHitsTheTroll()
    {
        // Play runs once and its lines are searched. The hits trace 600 -> 554 -> 486 -> 400, so
        // the guard, Frost Mage and Ember Mage take off 46, 68 and 86 health, 200 in all.
        var lines = DefendersJob.Play().ToList();
        Assert.Contains("Dvergr Crossbow Guard built for 220 Coins, 0 Coins left", lines);
        Assert.Contains("Solrenia_DvergrFrostMage before defeated_bonemass: refused, \"Defeat Bonemass to hire Frost Mages.\", 540 Coins kept", lines);
        Assert.Contains("Solrenia_DvergrEmberMage before defeated_dragon: refused, \"Defeat Moder to hire Ember Mages.\", 680 Coins kept", lines);
        Assert.Contains("Dvergr Ember Mage built for 680 Coins, 0 Coins left", lines);
        Assert.Contains(lines, line => line.StartsWith("  Dvergr Crossbow Guard hits it") && line.EndsWith("health 600 -> 554"));
        Assert.Contains(lines, line => line.StartsWith("  Dvergr Frost Mage hits it") && line.EndsWith("health 554 -> 486"));
        Assert.Contains(lines, line => line.StartsWith("  Dvergr Ember Mage hits it") && line.EndsWith("health 486 -> 400"));
    }

    // The Ember Mage waits for Moder, not for Bonemass.
    [Fact]
    public void TheEmberMageIsNotUnlockedByBonemass()
    {
        GameWorld.Start();
        GameWorld.TakeAll("Coins");
        GameWorld.Give("Coins", 680);
        // Only Bonemass's key is set, so a refusal here shows the Ember Mage checks another key.
        // The exact 680 Coins it costs are given, so only the key can refuse it.
        ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
        GameObject mage = null;
        try
        {
            mage = CraftingJob.Place("Solrenia_DvergrEmberMage", DefendersJob.Spot + new Vector3(0f, 0f, 40f));
            Assert.Null(mage);
            Assert.Equal("Defeat Moder to hire Ember Mages.", GameWorld.LastMessage());
            // A refused placement takes no Coins, so all 680 stay.
            Assert.Equal(680, GameWorld.Count("Coins"));
        }
        finally
        {
            if (mage) GameWorld.Scene.Destroy(mage);
            // The key is global to the shared world, so it is removed even when an assert fails;
            // otherwise later cases would start with Bonemass defeated.
            ZoneSystem.instance.RemoveGlobalKey("defeated_bonemass");
            GameWorld.TakeAll("Coins");
        }
    }

    // A guard with the player, a Dverger and a tamed troll in range shoots none of them.
    [Fact]
    public void AGuardSparesThePlayerAndFriends()
    {
        GameWorld.Start();
        GameWorld.TakeAll("Coins");
        GameWorld.Give("Coins", 220);
        Vector3 at = DefendersJob.Spot + new Vector3(0f, 0f, 80f);
        GameObject guard = CraftingJob.Place("Solrenia_DvergrCrossbowGuard", at);
        GameObject dverger = GameWorld.Spawn("Dverger", at + new Vector3(0f, 0f, 6f));
        GameObject troll = GameWorld.Spawn("Troll", at + new Vector3(6f, 0f, 6f));
        // Taming puts the troll among the friends whose health must not change.
        troll.GetComponent<Character>().SetTamed(true);
        var friends = new[] { GameWorld.Player, dverger.GetComponent<Character>(), troll.GetComponent<Character>() };
        // Health is read before the fight, so the later compare catches any damage, however small.
        float[] health = friends.Select(c => c.GetHealth()).ToArray();
        try
        {
            Assert.NotNull(guard);
            // The guard, the Dverger and the troll go to Fight with a condition that always
            // answers false and the count 40.
            DefendersJob.Fight(new[] { guard, dverger, troll }, () => false, 40);
            Assert.Equal(health, friends.Select(c => c.GetHealth()).ToArray());
        }
        finally
        {
            foreach (var o in new[] { guard, dverger, troll }) if (o) GameWorld.Scene.Destroy(o);
            GameWorld.TakeAll("Coins");
        }
    }
}
