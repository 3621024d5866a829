// The example host's part of the game: it builds the stand-in world with the prefabs that the
// plug-in looks up by name, loads the plug-in as the loader does and raises the ready events.
// The helpers below are the player's own actions in the game: build, use, aim, dismantle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DvergrQuartermaster;
using UnityEngine;

public static class GameWorld
{
    public static QuartermasterPlugin Plugin;
    public static ZNetScene Scene;
    public static ObjectDB Database;
    public static ZNet Net;
    public static Player Player;
    // The world's start location, the start stones, away from the other jobs' spots.
    public static readonly Vector3 StartStones = new Vector3(3000f, 30f, 0f);
    static readonly List<GameObject> prefabs = new List<GameObject>();

    // Items the plug-in's shops, crafters and defenders name, with (stack, value).
    static readonly (string Name, int Stack, int Value)[] Items =
    {
        ("Coins", 999, 1), ("Hammer", 1, 0), ("Cultivator", 1, 0), ("Wood", 50, 1), ("Stone", 50, 1),
        ("Iron", 30, 6), ("TrophyDeer", 20, 5), ("TrophyBoar", 20, 5), ("Raspberry", 50, 1),
        ("CarrotSeeds", 100, 1), ("Carrot", 50, 3), ("Bow", 1, 0), ("BowFineWood", 1, 0), ("CrossbowArbalest", 1, 0),
        ("DeerHide", 50, 1), ("RawMeat", 20, 2), ("StaffIceShards", 1, 0), ("StaffFireball", 1, 0),
        ("DvergerSuitArbalest", 1, 0), ("DvergerSuitIce", 1, 0), ("DvergerSuitFire", 1, 0), ("DvergerArbalest", 1, 0),
    };

    // The game loads the plug-in once per process, so the world is built once and then shared.
    public static QuartermasterPlugin Start(string saveFolder = null)
    {
        if (Plugin) return Plugin;
        Utils.SaveDataPath = saveFolder ?? Path.Combine(Path.GetTempPath(), "dvergr-example-" + Guid.NewGuid().ToString("N"));
        prefabs.Clear();
        foreach (var (name, stack, value) in Items) Item(name, stack, value);
        Database = Awake<ObjectDB>("ObjectDB", db => db.m_items.AddRange(prefabs));
        Hammer.m_itemData.m_shared.m_buildPieces = new GameObject("HammerTable").AddComponent<PieceTable>();
        ItemDrop.ItemData.SharedData coins = Find("Coins").GetComponent<ItemDrop>().m_itemData.m_shared;
        coins.m_name = "$item_coins";
        foreach (var trophy in new[] { "TrophyDeer", "TrophyBoar" })
            Find(trophy).GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
        // The Cultivator plants a carrot from its seeds, and the grown carrot is picked.
        Find("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = new GameObject("CultivatorTable").AddComponent<PieceTable>();
        GameObject sapling = Piece("sapling_carrot");
        sapling.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = Find("CarrotSeeds").GetComponent<ItemDrop>() } };
        Prefab("Pickable_Carrot").AddComponent<Pickable>().m_itemPrefab = Find("Carrot");
        sapling.AddComponent<Plant>().m_grownPrefabs = new[] { Find("Pickable_Carrot") };
        Find("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(sapling);
        Piece("sign").AddComponent<Sign>();
        foreach (var station in new[] { "piece_workbench", "forge", "blackforge" })
        {
            var crafting = Piece(station).AddComponent<CraftingStation>();
            crafting.m_name = "$piece_" + station;
            // Each native station has one extension on the Hammer.
            var extension = Piece(station + "_ext1").AddComponent<StationExtension>();
            extension.m_craftingStation = crafting;
            Hammer.m_itemData.m_shared.m_buildPieces.m_pieces.Add(extension.gameObject);
        }
        foreach (var name in new[] { "wood_ladder", "dvergrprops_lantern_standing", "dvergrprops_wood_beam",
                     "dvergrprops_wood_pole", "dvergrprops_wood_wall", "piece_bench01", "wood_floor", "woodwall",
                     "wood_roof", "bed" })
            Piece(name);
        // Blank materials and a light under the names the expedition ship's art looks for.
        Find("dvergrprops_wood_wall").GetComponentInChildren<MeshRenderer>().sharedMaterials = new[] { "DvergrTownPieces_Mat", "dvergr_metal", "dvergr_copper" }
            .Select(name => new Material((Shader)null) { name = name }).ToArray();
        Find("dvergrprops_lantern_standing").GetComponentInChildren<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "DvergrTownLanternWorn_mat" };
        Find("dvergrprops_lantern_standing").GetComponentInChildren<MeshRenderer>().gameObject.AddComponent<Light>();
        Piece("fire_pit").AddComponent<Fireplace>();
        Piece("piece_chest_wood").AddComponent<Container>();
        var ship = Piece("VikingShip");
        ship.AddComponent<Ship>();
        ship.AddComponent<Rigidbody>();
        var hold = ship.AddComponent<Container>();
        (hold.m_width, hold.m_height) = (6, 3);
        var mast = new GameObject("mast");
        mast.transform.SetParent(ship.transform, false);
        mast.AddComponent<Chair>();
        Creature("Dverger", "DvergerSuitArbalest", "DvergerArbalest");
        Legs(Find("Dverger").GetComponentInChildren<Animator>().transform);
        Creature("DvergerMage", "DvergerSuitIce", "StaffIceShards");
        Creature("DvergerMageIce", "DvergerSuitIce", "StaffIceShards");
        Creature("DvergerMageFire", "DvergerSuitFire", "StaffFireball");
        // A hostile forest creature for the defenders to shoot.
        var troll = Creature("Troll");
        troll.m_faction = Character.Faction.ForestMonsters;
        troll.m_health = 600f;
        var player = Prefab("Player");
        player.AddComponent<ZNetView>();
        player.AddComponent<Player>();
        Body(player);
        player.AddComponent<CapsuleCollider>();

        Net = new GameObject("_ZNet").AddComponent<ZNet>();
        Net.m_isServer = true;
        Net.m_world = new World { m_name = "Example", m_uid = 4711 };
        ZNet.instance = Net;
        new ZDOMan(Net.GetUID());
        new ZRoutedRpc(Net.GetUID(), true);
        new WorldGenerator(4711);
        LoadZones();
        new GameObject("_Hud").AddComponent<MessageHud>();
        new GameObject("_InventoryGui").AddComponent<InventoryGui>();
        new GameObject("_StoreGui").AddComponent<StoreGui>();
        new GameObject("_TextViewer").AddComponent<TextViewer>();
        new GameObject("_GameCamera").AddComponent<GameCamera>();
        var game = new GameObject("_Game").AddComponent<Game>();
        Game.instance = game;
        var profile = new PlayerProfile("example");
        game.SetPlayerProfile(profile);

        var loader = new GameObject("BepInEx_Manager");
        Plugin = loader.AddComponent<QuartermasterPlugin>();
        Scene = Awake<ZNetScene>("_NetScene", scene => scene.m_prefabs.AddRange(prefabs));

        Player = UnityEngine.Object.Instantiate(player, Vector3.zero, Quaternion.identity).GetComponent<Player>();
        Player.m_nview.GetZDO().Set("playerID", profile.GetPlayerID());
        Player.m_name = "Example";
        Player.m_localPlayer = Player;
        return Plugin;
    }

    // The game fills its databases before they wake.
    static T Awake<T>(string name, Action<T> fill) where T : MonoBehaviour
    {
        var go = new GameObject(name);
        go.SetActive(false);
        T component = go.AddComponent<T>();
        fill(component);
        go.SetActive(true);
        return component;
    }

    static ItemDrop Hammer => Find("Hammer").GetComponent<ItemDrop>();

    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        prefabs.Add(go);
        return go;
    }

    static GameObject Item(string name, int stack, int value)
    {
        var go = Prefab(name);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        drop.m_itemData.m_shared.m_value = value;
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    static GameObject Piece(string name)
    {
        var go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = name;
        go.AddComponent<WearNTear>();
        go.AddComponent<BoxCollider>();
        // The piece's art is a blank placeholder: a unit box mesh.
        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        var mesh = new Mesh { name = name };
        mesh.SetVertices(new List<Vector3> { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 1f, 0.5f) });
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>();
        return go;
    }

    static Humanoid Creature(string name, params string[] items)
    {
        var go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        var body = go.AddComponent<Humanoid>();
        body.m_faction = Character.Faction.Dverger;
        body.m_defaultItems = items.Select(Find).ToArray();
        go.AddComponent<MonsterAI>();
        go.AddComponent<VisEquipment>();
        go.AddComponent<CharacterDrop>();
        Body(go);
        return body;
    }

    // The rig's art is a blank placeholder: an animator whose controller holds the named clips.
    static void Body(GameObject go)
    {
        var animator = new GameObject("Visual").AddComponent<Animator>();
        animator.transform.SetParent(go.transform, false);
        animator.runtimeAnimatorController = new RuntimeAnimatorController
        {
            animationClips = new[] { new AnimationClip { name = "Hold The Mast" } },
            parameters = new[] { new AnimatorControllerParameter { name = "attack", type = AnimatorControllerParameterType.Trigger } }
        };
    }

    // A world loads in a new zone system, which finds the locations generated with the world.
    public static ZoneSystem LoadZones()
    {
        var zones = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        zones.SetLocationIcon("StartTemple", StartStones);
        zones.LocationsGenerated = true;
        return zones;
    }

    // The Dvergr rig's hip and legs, standing, under the bone names a pose looks up.
    static void Legs(Transform rig)
    {
        Transform Bone(Transform parent, string name, Vector3 at)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = at;
            return bone;
        }
        Transform hip = Bone(rig, "hip", new Vector3(0f, 0.9f, 0f));
        foreach (var (side, x) in new[] { ("l", -0.1f), ("r", 0.1f) })
        {
            Transform upper = Bone(hip, side + ".upperleg", new Vector3(x, -0.05f, 0f));
            Transform lower = Bone(upper, side + ".lowerleg", new Vector3(0f, -0.4f, 0f));
            Transform foot = Bone(lower, side + ".foot", new Vector3(0f, -0.4f, 0f));
            Bone(foot, side + ".footfront", new Vector3(0f, -0.05f, 0.15f));
        }
    }

    public static GameObject Find(string name) => prefabs.FirstOrDefault(p => p.name == name) ?? (Scene ? Scene.GetPrefab(name) : null);

    public static IEnumerable<GameObject> Registered() =>
        Database.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

    public static void Give(string item, int amount) => Player.GetInventory().AddItem(item, amount, 1, 0, 0, "");

    public static int Count(string item) =>
        Player.GetInventory().CountItems(Find(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

    // The player puts down every stack of the item.
    public static void TakeAll(string item) =>
        Player.GetInventory().RemoveItem(Find(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, Count(item));

    // Selects the piece on the Hammer and presses build with the ghost at the position.
    public static GameObject Build(string piece, Vector3 position)
    {
        Player.m_buildPiece = Scene.GetPrefab(piece).GetComponent<Piece>();
        Player.m_placementPoint = position;
        var before = new HashSet<Piece>(UnityEngine.Object.FindObjectsOfType<Piece>());
        Player.UpdatePlacement(true, Time.deltaTime);
        return UnityEngine.Object.FindObjectsOfType<Piece>().FirstOrDefault(p => !before.Contains(p))?.gameObject;
    }

    // Spawns a networked object as the world does when its zone loads.
    public static GameObject Spawn(string prefab, Vector3 position) =>
        UnityEngine.Object.Instantiate(Scene.GetPrefab(prefab), position, Quaternion.identity);

    // The camera looks from the player's eye at the target, at the given height above its foot; a
    // dismantle removes what it sees.
    public static bool Dismantle(GameObject target, float height = 1f)
    {
        Transform camera = GameCamera.instance.transform;
        camera.position = Player.GetEyePoint();
        camera.rotation = Quaternion.LookRotation(target.transform.position + Vector3.up * height - camera.position);
        return (bool)typeof(Player).GetMethod("RemovePiece", System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic).Invoke(Player, null);
    }

    // A second peer joins in-process with its own ZNet, routed RPC, profile and a new character at
    // the spot as the local player, plays, closes any open panel and leaves.
    public static List<string> AsClient(Vector3 at, Func<Player, IEnumerable<string>> play)
    {
        ZNet host = ZNet.instance;
        ZRoutedRpc hostRpc = ZRoutedRpc.instance;
        Player hostPlayer = Player.m_localPlayer;
        PlayerProfile hostProfile = Game.instance.GetPlayerProfile();
        InventoryGui.instance.Hide();
        ZNet client = new GameObject("_ZNetClient").AddComponent<ZNet>();
        client.m_uid = 8003;
        client.m_world = host.m_world;
        var (atHost, _) = ZNet.Connect(host, client);
        ZNet.instance = client;
        ZRoutedRpc.instance = new ZRoutedRpc(client.GetUID(), false);
        var profile = new PlayerProfile("guest");
        Game.instance.SetPlayerProfile(profile);
        Player guest = UnityEngine.Object.Instantiate(Find("Player"), at, Quaternion.identity).GetComponent<Player>();
        guest.m_nview.GetZDO().Set("playerID", profile.GetPlayerID());
        atHost.m_characterID = guest.m_nview.GetZDO().m_uid;
        Player.m_localPlayer = guest;
        try { return play(guest).ToList(); }
        finally
        {
            InventoryGui.instance.Hide();
            Scene.Destroy(guest.gameObject);
            ZNet.instance = host;
            ZRoutedRpc.instance = hostRpc;
            Player.m_localPlayer = hostPlayer;
            Game.instance.SetPlayerProfile(hostProfile);
            host.m_peers.Remove(atHost);
            UnityEngine.Object.Destroy(client.gameObject);
        }
    }

    // The world session starts again: the object's zone unloads, a new zone system loads the world
    // and the zone's objects are created again from their saved ZDOs.
    public static GameObject Reload(GameObject loaded)
    {
        ZDO zdo = loaded.GetComponent<ZNetView>().GetZDO();
        UnityEngine.Object.Destroy(loaded);
        UnityEngine.Object.Destroy(ZoneSystem.instance.gameObject);
        LoadZones();
        return Scene.CreateObject(zdo);
    }

    public static string LastMessage() => MessageHud.instance.m_shown.LastOrDefault();
}
