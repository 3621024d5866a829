/*
 * Checks the hired Dvergr escort. The full play hires it for 1800 Coins, watches it follow and
 * then hold as the player walks, and dismisses it for the same Coins back; a second case puts a
 * stranger player beside it. Switching the local player means assigning GameWorld.Player and
 * Player.m_localPlayer together.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class EscortsTests
{
    [Fact]
    public void AnEscortIsHiredFollowsHoldsAndIsDismissedForItsCoins()
    {
        // In the expected lines, 1799 Coins place nothing. Walking 10 m east turns the escort's
        // walk to (1, 0, 0) while it follows, and after the use switches it to hold, it stays at
        // (0, 0, 0).
        var lines = EscortsJob.Play().ToList();
        Assert.Equal(new[]
        {
            "Hire with 1799 Coins: placed False, \"Carry 1800 Coins in your backpack to build this.\"",
            "Hired Dvergr Crossbow Escort: 0 Coins left, follows Example, walks (0.00, 0.00, 0.00), tamed True",
            "Player walks 10 m east: follows Example, walks (1.00, 0.00, 0.00)",
            "Used: True, hover \"Dvergr Crossbow Escort [<color=yellow><b>$KEY_Use</b></color>] Follow me\"",
            "Player walks 10 m east: follows no one, walks (0.00, 0.00, 0.00)",
            "Dismissed: False, \"Returned 1800 Coins.\", 1800 Coins in the backpack, still standing False",
        }, lines);
    }

    // Another player beside the escort can neither switch it to hold nor dismiss it; its employer
    // still can.
    [Fact]
    public void OnlyItsEmployerCommandsAndDismissesAnEscort()
    {
        GameWorld.Start();
        Player employer = GameWorld.Player;
        GameWorld.TakeAll("Coins");
        GameWorld.Give("Coins", 999);
        // The 1800 Coins come as two stacks of 999 and 801, so the price is taken across stacks
        // and the refund is counted whole.
        GameWorld.Give("Coins", 801);
        GameObject escort = CraftingJob.Place(EscortsJob.Piece, EscortsJob.Spot);
        Player stranger = Object.Instantiate(GameWorld.Find("Player"), EscortsJob.Spot + new Vector3(0f, 0f, -2f), Quaternion.identity).GetComponent<Player>();
        // A distinct playerID, 9001, makes the stranger a different character from the employer
        // who placed the escort.
        stranger.m_nview.GetZDO().Set("playerID", 9001L);
        // The employer stands 10 m east, so the follow direction later reads (1.00, 0.00, 0.00).
        employer.transform.position = EscortsJob.Spot + new Vector3(10f, 0f, 0f);
        try
        {
            (GameWorld.Player, Player.m_localPlayer) = (stranger, stranger);
            // As the local player, the stranger stands 2 m from the escort and is refused both the
            // command and the dismantle, and the escort stays standing.
            Assert.False(escort.GetComponent<Interactable>().Interact(stranger, false, false));
            Assert.False(GameWorld.Dismantle(escort));
            Assert.True(escort);
            (GameWorld.Player, Player.m_localPlayer) = (employer, employer);
            Assert.Equal("follows Example, walks (1.00, 0.00, 0.00)", EscortsJob.Frame(escort));
            employer.transform.position = EscortsJob.Spot + new Vector3(0f, 0f, -2f);
            // The positions swap, with the employer near and the stranger 10 m away, so the refund
            // goes to the employer: 1800 Coins in his bag and none in the stranger's.
            stranger.transform.position = EscortsJob.Spot + new Vector3(10f, 0f, 0f);
            GameWorld.Dismantle(escort);
            Assert.Equal(("Returned 1800 Coins.", 1800, false), (GameWorld.LastMessage(), GameWorld.Count("Coins"), (bool)escort));
            Assert.Equal(0, stranger.GetInventory().CountItems("$item_coins"));
        }
        finally
        {
            (GameWorld.Player, Player.m_localPlayer) = (employer, employer);
            GameWorld.Scene.Destroy(stranger.gameObject);
            if (escort) GameWorld.Scene.Destroy(escort);
            GameWorld.TakeAll("Coins");
        }
    }
}
