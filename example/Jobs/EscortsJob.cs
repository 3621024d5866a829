// Job 8: escorts. The player hires the Crossbow Escort with the Hammer for Coins; each AI frame it
// follows its employer. Using it toggles hold position, and then it stays when the player walks
// off. Dismantling it dismisses it, and its Coins come back once through the host's ledger.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static class EscortsJob
{
    public const string Name = "escorts";
    public const string Piece = "Solrenia_DvergrCrossbowEscort";
    public static readonly Vector3 Spot = new Vector3(7000f, 30f, 0f);
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static IEnumerable<string> Play()
    {
        GameWorld.Start();
        Player player = GameWorld.Player;
        GameWorld.TakeAll("Coins");

        // The mistake first: too few Coins in the backpack.
        GameWorld.Give("Coins", 999);
        GameWorld.Give("Coins", 800);
        GameObject refused = CraftingJob.Place(Piece, Spot);
        yield return $"Hire with {GameWorld.Count("Coins")} Coins: placed {(bool)refused}, \"{GameWorld.LastMessage()}\"";

        GameWorld.Give("Coins", 1);
        GameObject escort = CraftingJob.Place(Piece, Spot);
        if (!escort) { yield return $"Hire with 1800 Coins failed: \"{GameWorld.LastMessage()}\""; yield break; }
        try
        {
            yield return $"Hired {escort.GetComponent<Piece>().m_name}: {GameWorld.Count("Coins")} Coins left, {Frame(escort)}, tamed {escort.GetComponent<Humanoid>().IsTamed()}";
            player.transform.position = Spot + new Vector3(10f, 0f, 0f);
            yield return $"Player walks 10 m east: {Frame(escort)}";
            player.transform.position = Spot + new Vector3(0f, 0f, -2f);
            yield return $"Used: {escort.GetComponent<Interactable>().Interact(player, false, false)}, hover \"{escort.GetComponent<Humanoid>().GetHoverText().Replace("\n", " ")}\"";
            player.transform.position = Spot + new Vector3(10f, 0f, 0f);
            yield return $"Player walks 10 m east: {Frame(escort)}";
            player.transform.position = Spot + new Vector3(0f, 0f, -2f);
            yield return $"Dismissed: {GameWorld.Dismantle(escort)}, \"{GameWorld.LastMessage()}\", {GameWorld.Count("Coins")} Coins in the backpack, still standing {(bool)escort}";
        }
        finally
        {
            if (escort) GameWorld.Scene.Destroy(escort);
            GameWorld.TakeAll("Coins");
        }
    }

    // One AI frame, as the game's fixed update runs it; answers whom the escort follows and where
    // it walks.
    public static string Frame(GameObject escort)
    {
        var brain = escort.GetComponent<MonsterAI>();
        brain.UpdateAI(0.02f);
        var follow = (GameObject)typeof(MonsterAI).GetField("m_follow", Any).GetValue(brain);
        var walk = (Vector3)typeof(Character).GetField("m_moveDir", Any).GetValue(escort.GetComponent<Character>());
        return $"follows {(follow ? follow.GetComponent<Player>().GetPlayerName() : "no one")}, walks {walk}";
    }
}
