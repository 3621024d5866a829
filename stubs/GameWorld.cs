// Stand-in for the game's world, building and save types, written from the plug-in's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys { defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking, defeated_queen, defeated_fader, NoBuildCost }
public enum PlayerStatType { PlaceStacks }
public class EffectList
{
    public class EffectData { public GameObject m_prefab; public bool m_enabled = true; public int m_variant = -1; public bool m_attach; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    // Spawns every enabled prefab (of the chosen variant) at the point; attached ones follow the parent.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, System.Action<GameObject> onCreated = null)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || !e.m_prefab || variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            var go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            go.transform.localScale = go.transform.localScale * scale;
            made.Add(go);
            onCreated?.Invoke(go);
        }
        return made.ToArray();
    }
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud, ThisMachine, WorldCloud, SharedCloud, Any }
    public static bool CloudStorageSupported = false;
    public static bool LocalStorageSupportedAndAllowed = true;
    static Splatform.SaveDataAccess? s_mounted;
    // One cloud mount at a time; fails when cloud storage is unsupported or already mounted.
    public static bool Mount(Splatform.SaveDataAccess access) { if (!CloudStorageSupported || s_mounted.HasValue) return false; s_mounted = access; return true; }
    public static void Unmount(Splatform.UnmountMode mode) => s_mounted = null;
}
public enum SaveDataType { World, Character }
[System.Flags] public enum SaveSystemSessionFlags { None = 0, DoNotSave = 1 }
public static class SaveSystem
{
    public static SaveSystemSessionFlags m_sessionFlags;
    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (m_sessionFlags & flag) == flag;
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool CheckMove(string saveName, SaveDataType dataType, ref FileHelpers.FileSource source, System.DateTime now, ulong opUsage, bool copyToNewLocation = false) => true;
}

namespace Splatform
{
    public enum SaveDataAccess { Player }
    public enum UnmountMode { Immediately }
}

public struct GameVersion
{
    public int m_major, m_minor, m_patch;
    public GameVersion(int major, int minor, int patch) { m_major = major; m_minor = minor; m_patch = patch; }
    public override bool Equals(object o) => o is GameVersion v && this == v;
    public override int GetHashCode() => (m_major * 397 ^ m_minor) * 397 ^ m_patch;
    public static bool operator ==(GameVersion a, GameVersion b) => a.m_major == b.m_major && a.m_minor == b.m_minor && a.m_patch == b.m_patch;
    public static bool operator !=(GameVersion a, GameVersion b) => !(a == b);
}
public static class Version
{
    public static GameVersion CurrentVersion = new GameVersion(1, 0, 31);
    // Item data format versions, passed to ItemDrop.ItemData.Load.
    public static class Item { public const int QuestItem = 1; }
}

public static class Utils
{
    // Tests point this at a temp folder.
    public static string SaveDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamesave");
    public static string GetSaveDataPath(FileHelpers.FileSource source) => SaveDataPath;
    public static bool IsEnabledInheirarcy(GameObject go, GameObject root) { for (var t = go.transform; t; t = t.parent) { if (!t.gameObject.activeSelf) return false; if (t.gameObject == root) break; } return true; }
}

public class World
{
    public string m_name = ""; public long m_uid; public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public static string GetWorldSavePath(FileHelpers.FileSource source) => System.IO.Path.Combine(Utils.GetSaveDataPath(source), "worlds");
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public string m_StartLocation = "StartTemple";
    PlayerProfile m_playerProfile;
    readonly Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void SetPlayerProfile(PlayerProfile p) => m_playerProfile = p;
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_stats[stat] = (m_stats.TryGetValue(stat, out var v) ? v : 0) + amount;
}

// Analytics: nothing is sent.
public static class Gogan { public static void LogEvent(string category, string action, string label, long value) { } }

public class Heightmap : MonoBehaviour
{
    [System.Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

// Terrain height from a seed: smooth rolling ground, the same for the same seed.
public class WorldGenerator
{
    public static WorldGenerator instance;
    readonly float m_offsetX, m_offsetZ;
    public WorldGenerator(int seed) { var r = new System.Random(seed); m_offsetX = (float)r.NextDouble() * 1000f; m_offsetZ = (float)r.NextDouble() * 1000f; instance = this; }
    public float GetHeight(float wx, float wz)
    {
        float x = wx + m_offsetX, z = wz + m_offsetZ;
        return 40f + 6f * Mathf.Sin(x * 0.011f) * Mathf.Cos(z * 0.013f) + 2f * Mathf.Sin((x + z) * 0.031f);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    void Awake() => instance = this;
    public float m_waterLevel = 30f;
    public bool LocationsGenerated { get; set; }
    readonly HashSet<string> m_globalKeys = new HashSet<string>();
    readonly Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3>();
    readonly HashSet<Vector2s> m_loadedZones = new HashSet<Vector2s>();
    public bool GetGlobalKey(string key) => m_globalKeys.Contains(key.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public void SetGlobalKey(string key) => m_globalKeys.Add(key.ToLowerInvariant());
    public void RemoveGlobalKey(string key) => m_globalKeys.Remove(key.ToLowerInvariant());
    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);
    public void SetLocationIcon(string name, Vector3 pos) => m_locationIcons[name] = pos;
    public static Vector2s GetZone(Vector3 p) => new Vector2s(Mathf.FloorToInt((p.x + 32f) / 64f), Mathf.FloorToInt((p.z + 32f) / 64f));
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2s zone) => m_loadedZones.Contains(zone);
    // Ground exists only in loaded zones; its height comes from the world generator.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = p.y;
        if (!IsZoneLoaded(p) || WorldGenerator.instance == null) return false;
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }
    // Keeps the 3x3 zones around the local player loaded.
    [MethodImpl(MethodImplOptions.NoInlining)] void Update()
    {
        if (!Player.m_localPlayer) return;
        var c = GetZone(Player.m_localPlayer.transform.position);
        for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++) PokeLocalZone(new Vector2s(c.x + x, c.y + z));
    }
    // True when the zone was not loaded and now is.
    bool PokeLocalZone(Vector2s zone) => m_loadedZones.Add(zone);
}

// Zone area around a sector: m_area zones out, plus m_distantArea further zones when m_includeDistant.
public struct SimulationDistance
{
    public int m_area, m_distantArea; public bool m_includeDistant;
    public SimulationDistance(int area, int distantArea, bool includeDistant) { m_area = area; m_distantArea = distantArea; m_includeDistant = includeDistant; }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max }
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public int m_amountPerLevel = 1; public bool m_recover = true; }
    public string m_name = "", m_description = ""; public PieceCategory m_category; public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation; public Sprite m_icon;
    public EffectList m_placeEffect = new EffectList();
    public Heightmap.Biome m_onlyInBiome;
    public bool m_groundPiece, m_groundOnly, m_cultivatedGroundOnly, m_notOnFloor, m_notOnTiltingSurface, m_clipEverything;
    public bool m_allowedInDungeons, m_canBeRemoved = true, m_targetNonPlayerBuilt = true;
    long m_creator;
    // The builder is kept in the piece's ZDO too, where other peers read it.
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetCreator(long uid) { m_creator = uid; if (TryGetComponent(out ZNetView view) && view.IsValid()) view.GetZDO().Set("creator", uid); }
    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0;
    // The world key that makes building free.
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
}
public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new List<GameObject>(); }
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f; public bool m_noRoofWear = true;
    public EffectList m_destroyedEffect = new EffectList();
    /// <summary>
    /// Here blockDrop is ignored and the object is simply destroyed, so no resources drop and
    /// m_destroyedEffect never plays; the game's Remove drops the piece's resources unless
    /// blockDrop is set, and plays the destroyed effect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Remove(bool blockDrop = false) => Object.Destroy(gameObject);
}
public class CraftingStation : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "";
    public bool m_craftRequireRoof = true, m_craftRequireFire = true;
    public GameObject m_inUseObject, m_haveFireObject;
    public Transform m_connectionPoint;
    public float m_hoverOffset = 2f, m_useDistance = 2f;
    readonly List<StationExtension> m_attachedExtensions = new List<StationExtension>();
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText() => m_name;
    // Using the station makes it the player's current one.
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid user, bool repeat, bool alt) { if (repeat) return false; if (user is Player player) player.SetCraftingStation(this); return true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    // checkExtensions searches again; otherwise the last found set is counted.
    [MethodImpl(MethodImplOptions.NoInlining)] public int GetExtentionCount(bool checkExtensions = true)
    {
        if (checkExtensions) { m_attachedExtensions.Clear(); StationExtension.FindExtensions(this, transform.position, m_attachedExtensions); }
        return m_attachedExtensions.Count;
    }
    public int GetLevel(bool checkExtensions = true) => 1 + GetExtentionCount(checkExtensions);
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
}
public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();
    void Awake() => m_allExtensions.Add(this);
    void OnDestroy() => m_allExtensions.Remove(this);
    [MethodImpl(MethodImplOptions.NoInlining)] public static void FindExtensions(CraftingStation station, Vector3 pos, List<StationExtension> extensions)
    {
        foreach (var e in m_allExtensions)
            if (e && e.m_craftingStation && e.m_craftingStation.m_name == station.m_name && Vector3.Distance(e.transform.position, pos) <= e.m_maxStationDistance) extensions.Add(e);
    }
}

// Ward: inside its radius only its builder and the permitted players have access.
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f; public bool m_enabled = true;
    public readonly List<long> m_permitted = new List<long>();
    void Awake() => m_allAreas.Add(this);
    void OnDestroy() => m_allAreas.Remove(this);
    bool HaveAccess(long playerID) => TryGetComponent(out Piece piece) && piece.GetCreator() == playerID || m_permitted.Contains(playerID);
    // wardCheck also counts wards that are switched off.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // The flash argument is ignored here, so nothing on screen reacts to a refused point; in
        // the game, wards that deny access flash when flash is true.
        long me = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
        foreach (var area in m_allAreas)
            if (area && (area.m_enabled || wardCheck) && Vector3.Distance(area.transform.position, point) < area.m_radius + radius && !area.HaveAccess(me)) return false;
        return true;
    }
}

public class Ship : MonoBehaviour { }
public class Sign : MonoBehaviour { }
public class Destructible : MonoBehaviour, IDestructible { }
public class EffectArea : MonoBehaviour { }
public class CookingStation : MonoBehaviour
{
    public class ItemConversion { public ItemDrop m_from, m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}
public class Fireplace : MonoBehaviour { public ItemDrop m_fuelItem; public float m_secPerFuel = 3f; }
public class Pickable : MonoBehaviour { public GameObject m_itemPrefab; }
public class Plant : MonoBehaviour { public GameObject[] m_grownPrefabs = new GameObject[0]; }
