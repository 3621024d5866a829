// Job 4: Roggi. The world loads and a new character walks up to its start stones; as their zone
// loads, the server seats Roggi beside the stones, once. His first use shows his guide; later uses
// open his Goods shop, where the character buys and sells; Alternate + use shows the guide again.
// Then the world loads again: the zone system finds Roggi already there and seats no second one.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class RoggiJob
{
    public const string Name = "roggi";
    public const string Roggi = "Solrenia_DvergrRoggi";
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static IEnumerable<string> Play()
    {
        GameWorld.Start();
        ZoneSystem shared = ZoneSystem.instance;
        Player visitor = Arrive();
        GameObject roggi = null;
        try
        {
            GameWorld.LoadZones();
            Frame();
            roggi = Seated();
            yield return $"Load the world, walk to the start stones at {GameWorld.StartStones}: {Count()} Roggi in the world";
            if (!roggi) yield break;
            Vector3 toStones = Vector3.ProjectOnPlane(GameWorld.StartStones - roggi.transform.position, Vector3.up);
            yield return $"Roggi sits {toStones.magnitude:0.0} m from the stones, facing them {Vector3.Angle(roggi.transform.forward, toStones):0}° off, " +
                $"bench {(bool)roggi.transform.Find("Roggi’s bench")}, " +
                $"persistent {roggi.GetComponent<ZNetView>().m_persistent}, piece {(bool)roggi.GetComponent<Piece>()}";
            yield return Pose(roggi);
            visitor.transform.position = roggi.transform.position + roggi.transform.forward * 1.5f;
            yield return $"Walk up to him, hover: \"{Hover(roggi)}\"";
            yield return $"Use Roggi: {Use(roggi, false)}, {Shown()}";
            yield return $"Hover: \"{Hover(roggi)}\"";
            yield return $"Use Roggi again: {Use(roggi, false)}, {Shown()}";

            visitor.GetInventory().AddItem("Coins", 40, 1, 0, 0, "");
            yield return $"Buy 10 Wood with 40 Coins: {Buy("Wood")}";
            yield return $"Buy 10 Wood again: {Buy("Wood")}";
            yield return $"Sell the Wood: {Sell()}";
            yield return $"Alternate + use Roggi: {Use(roggi, true)}, {Shown()}";

            roggi = Reload(roggi);
            yield return $"Load the world again: {Count()} Roggi in the world";
            yield return $"Use the reloaded Roggi: {Use(roggi, false)}, {Shown()}";
        }
        finally { Leave(visitor, roggi, shared); }
    }

    // A new character stands by the start stones and is the local player.
    public static Player Arrive()
    {
        var profile = new PlayerProfile("newcomer");
        Player visitor = Object.Instantiate(GameWorld.Find("Player"), GameWorld.StartStones + new Vector3(0f, 0f, -14f), Quaternion.identity).GetComponent<Player>();
        visitor.m_nview.GetZDO().Set("playerID", profile.GetPlayerID());
        Player.m_localPlayer = visitor;
        return visitor;
    }

    // The engine's frame for the zone system: zones load around the player, and the server places
    // what the world still lacks.
    public static void Frame() => typeof(ZoneSystem).GetMethod("Update", Any).Invoke(ZoneSystem.instance, null);

    // The live Roggi at the start stones.
    public static GameObject Seated() => Object.FindObjectsOfType<Trader>().Select(t => t.gameObject)
        .FirstOrDefault(go => go.name.StartsWith(Roggi));

    // Roggis saved in the world around the start stones.
    public static List<ZDO> Saved()
    {
        var found = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(GameWorld.StartStones), new SimulationDistance(2, 0, false), found);
        return found.FindAll(zdo => zdo.GetPrefab() == Roggi.GetStableHashCode());
    }

    public static int Count() => Saved().Count;

    // The engine starts the seated pose and runs a frame of it over the standing rig.
    public static string Pose(GameObject roggi)
    {
        var pose = roggi.GetComponentsInChildren<MonoBehaviour>(true).First(b => b.GetType().Name == "RoggiSitting");
        pose.GetType().GetMethod("Start", Any).Invoke(pose, null);
        pose.GetType().GetMethod("LateUpdate", Any).Invoke(pose, null);
        Transform Bone(string name) => roggi.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        Vector3 thigh = Bone("l.lowerleg").position - Bone("l.upperleg").position, shin = Bone("l.foot").position - Bone("l.lowerleg").position;
        return $"Seated: hip {Vector3.Dot(Bone("hip").position - roggi.transform.position, roggi.transform.up):0.00} m above his seat, " +
            $"thighs {Vector3.Angle(thigh, roggi.transform.forward):0}° from level, shins {Vector3.Angle(shin, -roggi.transform.up):0}° from upright";
    }

    public static string Hover(GameObject roggi) => roggi.GetComponent<Trader>().GetHoverText().Replace("\n", " / ");

    public static bool Use(GameObject roggi, bool alternate) => roggi.GetComponent<Trader>().Interact(Player.m_localPlayer, false, alternate);

    // What is open: the guide (the player reads and closes it) and the store with its offers.
    public static string Shown()
    {
        TextViewer viewer = TextViewer.instance;
        string guide = viewer.m_visible ? $"guide \"{viewer.m_topic}\" ({viewer.m_text.Length} characters)" : "no guide";
        viewer.m_visible = false;
        StoreGui store = StoreGui.instance;
        if (!store.m_rootPanel.activeSelf) return guide + ", store closed";
        return guide + ", store open: " + string.Join(", ", MerchantsJob.Offers().Select(o => $"{o.m_stack} {o.m_prefab.name} {o.m_price}"));
    }

    // Clicks the item in the store's list, then Buy, as in the merchants' stores.
    public static string Buy(string item)
    {
        MerchantsJob.Buy(item);
        return $"bag holds {Holds(item)} {item}, {Holds("Coins")} Coins";
    }

    public static string Sell()
    {
        MerchantsJob.Press("SellItem");
        return $"\"{GameWorld.LastMessage()}\", bag holds {Holds("Wood")} Wood, {Holds("Coins")} Coins";
    }

    static int Holds(string item) => Player.m_localPlayer.GetInventory().CountItems("$item_" + item.ToLowerInvariant());

    // The world's session restarts, and the new zone system's frame looks for Roggi at the stones.
    public static GameObject Reload(GameObject roggi)
    {
        roggi = GameWorld.Reload(roggi);
        Frame();
        return roggi;
    }

    // The store and guide close, every Roggi leaves the world, the newcomer goes and the shared
    // world's zone system and player come back.
    public static void Leave(Player visitor, GameObject roggi, ZoneSystem shared)
    {
        StoreGui.instance.Hide();
        TextViewer.instance.m_visible = false;
        if (roggi) Object.Destroy(roggi);
        foreach (ZDO zdo in Saved()) ZDOMan.instance.DestroyZDO(zdo);
        if (ZoneSystem.instance != shared) Object.Destroy(ZoneSystem.instance.gameObject);
        ZoneSystem.instance = shared;
        GameWorld.Scene.Destroy(visitor.gameObject);
        Player.m_localPlayer = GameWorld.Player;
    }
}
