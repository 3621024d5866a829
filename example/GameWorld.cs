// The example host's part of the game: it builds the stand-in world with the prefabs that the
// plug-in looks up by name, loads the plug-in as the loader does and raises the ready events.
using System.Collections.Generic;
using System.IO;
using DvergrQuartermaster;
using UnityEngine;

public static class GameWorld
{
    public static QuartermasterPlugin Plugin;
    public static ZNetScene Scene;
    public static ObjectDB Database;

    public static QuartermasterPlugin Start()
    {
        var prefabs = new List<GameObject>();
        GameObject Item(string name, int stack)
        {
            var go = new GameObject(name);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            drop.m_itemData.m_dropPrefab = go;
            prefabs.Add(go);
            return go;
        }
        GameObject Piece(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<Piece>().m_name = name;
            prefabs.Add(go);
            return go;
        }
        Item("Coins", 999);
        var hammer = Item("Hammer", 1);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = new GameObject("HammerTable").AddComponent<PieceTable>();
        Item("Cultivator", 1);
        Piece("sign").AddComponent<Sign>();
        foreach (var station in new[] { "piece_workbench", "forge", "blackforge" })
            Piece(station).AddComponent<CraftingStation>().m_name = station;
        foreach (var name in new[] { "wood_ladder", "dvergrprops_lantern_standing", "dvergrprops_wood_beam",
                     "dvergrprops_wood_pole", "dvergrprops_wood_wall" })
            Piece(name);
        var ship = Piece("VikingShip");
        ship.AddComponent<Container>();
        foreach (var name in new[] { "Dverger", "DvergerMage" })
        {
            var go = new GameObject(name);
            go.AddComponent<BaseAI>();
            go.AddComponent<VisEquipment>();
            new GameObject("Visual").AddComponent<Animator>().transform.SetParent(go.transform, false);
            prefabs.Add(go);
        }
        var player = new GameObject("Player");
        player.AddComponent<Player>();
        prefabs.Add(player);

        var loader = new GameObject("BepInEx_Manager");
        Plugin = loader.AddComponent<QuartermasterPlugin>();
        var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        db.m_items.AddRange(prefabs.FindAll(p => p.GetComponent<ItemDrop>()));
        Database = db;
        db.Awake();
        var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(prefabs);
        Scene = scene;
        scene.Awake();
        return Plugin;
    }

    public static IEnumerable<GameObject> Registered()
    {
        return Database.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
    }
}
