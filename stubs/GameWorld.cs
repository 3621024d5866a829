// Stand-in for the game's world, building and save types, written from the plug-in's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys { defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking, defeated_queen, defeated_fader }
public enum PlayerStatType { PlaceStacks }
public class EffectList { }

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud, ThisMachine, WorldCloud, SharedCloud, Any }
    public static bool CloudStorageSupported = false;
}
public enum SaveDataType { World, Character }
public static class SaveSystem
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool CheckMove(string saveName, SaveDataType dataType, ref FileHelpers.FileSource source, System.DateTime now, ulong opUsage, bool copyToNewLocation = false) => true;
}

public static class Utils
{
    // Tests point this at a temp folder.
    public static string SaveDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gamesave");
    public static string GetSaveDataPath(FileHelpers.FileSource source) => SaveDataPath;
    public static bool IsEnabledInheirarcy(GameObject go, GameObject root) { for (var t = go.transform; t; t = t.parent) { if (!t.gameObject.activeSelf) return false; if (t.gameObject == root) break; } return true; }
}

public class World { public string m_name = ""; public long m_uid; public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local; }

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

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    readonly HashSet<string> m_globalKeys = new HashSet<string>();
    readonly Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3>();
    public bool GetGlobalKey(string key) => m_globalKeys.Contains(key.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public void SetGlobalKey(string key) => m_globalKeys.Add(key.ToLowerInvariant());
    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);
    public void SetLocationIcon(string name, Vector3 pos) => m_locationIcons[name] = pos;
    public static Vector2s GetZone(Vector3 p) => new Vector2s(Mathf.FloorToInt((p.x + 32f) / 64f), Mathf.FloorToInt((p.z + 32f) / 64f));
    [MethodImpl(MethodImplOptions.NoInlining)] void Update() { }
    bool PokeLocalZone(Vector2s zone) => true;
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max }
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public int m_amountPerLevel = 1; public bool m_recover = true; }
    public string m_name = ""; public PieceCategory m_category; public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation; public Sprite m_icon;
    long m_creator;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetCreator(long uid) => m_creator = uid;
    public long GetCreator() => m_creator;
}
public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new List<GameObject>(); }
public class WearNTear : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Remove(bool blockDrop = false) => Object.Destroy(gameObject);
}
public class CraftingStation : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "";
    readonly List<StationExtension> m_attachedExtensions = new List<StationExtension>();
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid user, bool repeat, bool alt) => !repeat;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public int GetExtentionCount(bool checkExtensions = true) => m_attachedExtensions.Count;
}
public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();
    [MethodImpl(MethodImplOptions.NoInlining)] public static void FindExtensions(CraftingStation station, Vector3 pos, List<StationExtension> extensions) { foreach (var e in m_allExtensions) if (e.m_craftingStation && e.m_craftingStation.m_name == station.m_name) extensions.Add(e); }
}
