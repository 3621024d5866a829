// Job 7: the defenders. The player builds the Crossbow Guard, the Frost Mage and the Ember Mage with
// the Hammer for Coins. A mage is refused until its boss is beaten (the world's global key), then
// placed. A hostile troll walks into range, and the engine's frames run the troll's AI and each
// defender's Update until every defender has shot it; the shot's damage is applied on the spot.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

public static class DefendersJob
{
    public const string Name = "defenders";
    public static readonly Vector3 Spot = new Vector3(6000f, 30f, 0f);
    public static readonly (string Piece, int Price, string Key)[] Defenders =
    {
        ("Solrenia_DvergrCrossbowGuard", 220, null),
        ("Solrenia_DvergrFrostMage", 540, "defeated_bonemass"),
        ("Solrenia_DvergrEmberMage", 680, "defeated_dragon"),
    };

    public static IEnumerable<string> Play()
    {
        GameWorld.Start();
        var built = new List<GameObject>();
        GameObject troll = null;
        try
        {
            for (int i = 0; i < Defenders.Length; i++)
            {
                var (name, price, key) = Defenders[i];
                GameWorld.TakeAll("Coins");
                GameWorld.Give("Coins", price);
                Vector3 at = Spot + new Vector3(4f * (i - 1), 0f, 0f);
                GameObject defender = CraftingJob.Place(name, at);
                if (!defender && key != null)
                {
                    // The mistake: hiring a mage before its boss is beaten.
                    yield return $"{name} before {key}: refused, \"{GameWorld.LastMessage()}\", {GameWorld.Count("Coins")} Coins kept";
                    ZoneSystem.instance.SetGlobalKey(key);
                    defender = CraftingJob.Place(name, at);
                }
                if (!defender) { yield return $"{name}: not placed, \"{GameWorld.LastMessage()}\""; continue; }
                built.Add(defender);
                yield return $"{defender.GetComponent<Piece>().m_name} built for {price} Coins, {GameWorld.Count("Coins")} Coins left";
            }

            GameWorld.Player.transform.position = Spot + new Vector3(0f, 0f, -6f);
            troll = GameWorld.Spawn("Troll", Spot + new Vector3(0f, 0f, 12f));
            var body = troll.GetComponent<Character>();
            yield return $"A Troll at 12 m: health {body.GetHealth()}";
            foreach (var defender in built)
            {
                float before = body.GetHealth();
                int frames = Fight(new[] { defender, troll }, () => body.GetHealth() < before);
                yield return $"  {defender.GetComponent<Piece>().m_name} hits it after {frames} frames: health {before} -> {body.GetHealth()}";
            }
            yield return $"The player's health {GameWorld.Player.GetHealth()}";
        }
        finally
        {
            foreach (var defender in built) if (defender) GameWorld.Scene.Destroy(defender);
            if (troll) GameWorld.Scene.Destroy(troll);
            foreach (var (_, _, key) in Defenders) if (key != null) ZoneSystem.instance.RemoveGlobalKey(key);
            GameWorld.TakeAll("Coins");
        }
    }

    // The engine's frames, at 50 a second: the creatures' AI and every behaviour's Update, until
    // done or the most frames (5 s) have passed. Returns the frames run.
    public static int Fight(GameObject[] objects, System.Func<bool> done, int most = 250)
    {
        const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        int frames = 0;
        for (; frames < most && !done(); frames++)
        {
            foreach (var behaviour in objects.Where(o => o).SelectMany(o => o.GetComponentsInChildren<MonoBehaviour>()).ToList())
            {
                if (!behaviour) continue;
                if (behaviour is MonsterAI ai) ai.UpdateAI(Time.deltaTime);
                behaviour.GetType().GetMethod("Update", any, null, System.Type.EmptyTypes, null)?.Invoke(behaviour, null);
            }
            Thread.Sleep((int)(Time.deltaTime * 1000f));
        }
        return frames;
    }
}
