// Stand-in for the game's character types, written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface IDestructible { }
public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir; public bool m_ranged; public float m_pushForce;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

// No animation drives an attack here: it lasts its bursts plus a short swing, or until Stop.
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f, m_attackEitr, m_burstInterval;
    public int m_projectileBursts = 1;
    public EffectList m_startEffect = new EffectList(), m_triggerEffect = new EffectList();
    Humanoid m_character; ItemDrop.ItemData m_weapon; Character m_target; float m_endTime; int m_triggers; bool m_stopped;
    public Attack Clone() => (Attack)MemberwiseClone();
    internal void Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    { m_character = character; m_weapon = weapon; m_target = target; m_triggers = 0; m_stopped = false; m_endTime = Time.time + 0.5f + m_burstInterval * Mathf.Max(1, m_projectileBursts); }
    internal void OnAttackTrigger() => m_triggers++;
    internal bool IsDone() => m_stopped || Time.time >= m_endTime;
    public void Stop() => m_stopped = true;
}

public class Character : MonoBehaviour, Hoverable, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public Transform m_eye;
    public ZNetView m_nview;
    float m_localHealth = -1f; bool m_localTamed, m_dead;
    Vector3 m_moveDir, m_lookDir;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); if (!s_characters.Contains(this)) s_characters.Add(this); }
    protected virtual void OnDestroy() => s_characters.Remove(this);
    // Live, active characters within radius of point.
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    { foreach (var c in s_characters) if (c && c.gameObject.activeInHierarchy && Vector3.Distance(c.transform.position, point) <= radius) characters.Add(c); }
    ZDO Zdo => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO() : null;
    public ZDOID GetZDOID() => Zdo?.m_uid ?? ZDOID.None;
    public Faction GetFaction() => m_faction;
    public bool IsBoss() => m_boss;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public bool IsTamed() => Zdo?.GetBool("tamed", m_localTamed) ?? m_localTamed;
    public void SetTamed(bool tamed) { m_localTamed = tamed; Zdo?.Set("tamed", tamed); }
    public float GetHealth() => Zdo?.GetFloat("health", m_localHealth < 0f ? m_health : m_localHealth) ?? (m_localHealth < 0f ? m_health : m_localHealth);
    void SetHealth(float health) { m_localHealth = Mathf.Max(0f, health); Zdo?.Set("health", m_localHealth); }
    // Lowers health by the hit's total damage; at zero the character dies and, unless a player, is removed.
    public void Damage(HitData hit)
    {
        if (m_dead || hit == null) return;
        // The raw total comes straight off health in this stub, with no damage modifiers, blocking
        // or routing to the owner, all of which the game's Character.Damage applies.
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (GetHealth() > 0f) return;
        m_dead = true; s_characters.Remove(this);
        if (!IsPlayer()) Destroy(gameObject);
    }
    public Vector3 GetCenterPoint() { var c = GetComponent<CapsuleCollider>(); return c ? transform.TransformPoint(c.center) : transform.position + Vector3.up; }
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0f) m_lookDir = dir.normalized; }
    /// <summary>
    /// The body is empty and this stub's Player does not override it, so no skill ever rises; in
    /// the game, the Player override raises the player's skills.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => m_name;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon); }
}
/// <summary>
/// This stub has only None, while the game defines a value for each skill.
/// </summary>
public class Skills { public enum SkillType { None } }

public class Humanoid : Character
{
    public class ItemSet { public string m_name = ""; public GameObject[] m_items = new GameObject[0]; }
    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected Attack m_currentAttack;
    ItemDrop.ItemData m_rightItem, m_leftItem;
    Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData> m_worn = new Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData>();
    // A live instance (owned ZDO) gets its default items once, as the ZDO records.
    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4); m_worn = new Dictionary<ItemDrop.ItemData.ItemType, ItemDrop.ItemData>(); m_rightItem = m_leftItem = null; m_currentAttack = null;
        var zdo = m_nview ? m_nview.GetZDO() : null;
        if (zdo != null && zdo.IsOwner() && !zdo.GetBool("defaultItems")) { zdo.Set("defaultItems", true); GiveDefaultItems(); }
    }
    public Inventory GetInventory() => m_inventory;
    static bool IsWeapon(ItemDrop.ItemData i) => i.m_shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow;
    [MethodImpl(MethodImplOptions.NoInlining)] public void GiveDefaultItems()
    {
        foreach (var p in m_defaultItems) GiveDefaultItem(p);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomSets.Length > 0) foreach (var p in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items) GiveDefaultItem(p);
    }
    void GiveDefaultItem(GameObject prefab)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return;
        var item = drop.m_itemData.Clone(); item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item) && item.IsEquipable()) EquipItem(item, false);
    }
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Unequip(ref m_leftItem); if (m_rightItem?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) Unequip(ref m_rightItem); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.Torch: case ItemDrop.ItemData.ItemType.Tool:
                Unequip(ref m_rightItem); if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || m_leftItem?.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) Unequip(ref m_leftItem); m_rightItem = item; break;
            default:
                if (m_worn.TryGetValue(item.m_shared.m_itemType, out var old)) old.m_equipped = false;
                m_worn[item.m_shared.m_itemType] = item; break;
        }
        item.m_equipped = true; return true;
    }
    static void Unequip(ref ItemDrop.ItemData slot) { if (slot != null) slot.m_equipped = false; slot = null; }
    // Picks a bow for a far target and a hand weapon for a near one, else any weapon carried.
    public void EquipBestWeapon(Character targetCreature, MonoBehaviour targetStatic, Character hurtFriend, Character friend)
    {
        var weapons = m_inventory.GetAllItems().FindAll(IsWeapon);
        if (weapons.Count == 0) return;
        bool far = targetCreature && Vector3.Distance(targetCreature.transform.position, transform.position) > 5f;
        var best = weapons.Find(i => (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) == far) ?? weapons[0];
        if (!best.m_equipped) EquipItem(best);
    }
    public bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
    // Without animation events the attack triggers as soon as it starts.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = m_rightItem ?? m_leftItem;
        if (IsDead() || InAttack() || weapon == null) return false;
        m_currentAttack = weapon.m_shared.m_attack?.Clone() ?? new Attack(); m_currentAttack.Start(this, weapon, target);
        OnAttackTrigger(); return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnAttackTrigger() => m_currentAttack?.OnAttackTrigger();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>(), m_knownRecipes = new HashSet<string>();
    public bool m_noPlacementCost;
    HashSet<string> m_uniques = new HashSet<string>();
    CraftingStation m_currentStation;
    Vector3 m_teleportTargetPos; Quaternion m_teleportTargetRot; float m_teleportTimer; bool m_teleporting;
    public Player() { m_faction = Faction.Players; }
    protected override void Awake()
    {
        base.Awake();
        m_customData = new Dictionary<string, string>(); m_knownMaterial = new HashSet<string>(); m_knownRecipes = new HashSet<string>(); m_uniques = new HashSet<string>();
        if (!s_players.Contains(this)) s_players.Add(this);
    }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); }
    public static Player GetPlayer(long playerID) => s_players.Find(p => p && p.GetPlayerID() == playerID);
    public override bool IsPlayer() => true;
    public bool IsTeleporting() => m_teleporting;
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || IsDead()) return false;
        m_teleportTargetPos = pos; m_teleportTargetRot = rot; m_teleportTimer = 0f; m_teleporting = true; return true;
    }
    /// <summary>
    /// The value is fixed to false here; the game reports whether the player is in a cutscene.
    /// </summary>
    public bool InCutscene() => false;
    public long GetPlayerID() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong("playerID") : 0;
    public string GetPlayerName() => m_name;
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKey(string name) => m_uniques.Add(name);
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool NoCostCheat() => m_noPlacementCost;
    public bool PlacementCostDisabled => m_noPlacementCost || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey("nobuildcost");
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    /// <summary>
    /// Only resource counts are checked in this stub, and the mode is ignored; the game also checks
    /// the required crafting station and whether the needed materials are known.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public bool HaveRequirements(Piece piece, RequirementMode mode) { foreach (var r in piece.m_resources) if (r.m_resItem && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount) return false; return true; }
    // The Hammer's selected piece and where its ghost stands; a host program sets them as the player aims.
    public Piece m_buildPiece; public Vector3 m_placementPoint; public Quaternion m_placementRotation = Quaternion.identity;
    // With input taken (the build button pressed), the selected piece is placed.
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdatePlacement(bool takeInput, float dt) { if (takeInput && m_buildPiece) TryPlacePiece(m_buildPiece); }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool TryPlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        // No placement check is made here: the piece is placed at m_placementPoint whatever lies
        // there, whereas the game refuses an invalid ghost position.
        GameObject placed = UnityEngine.Object.Instantiate(piece.gameObject, m_placementPoint, m_placementRotation);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        if (!PlacementCostDisabled) ConsumeResources(piece.m_resources, 0);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1) { foreach (var r in requirements) if (r.m_resItem) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * multiplier); }
    /// <summary>
    /// A fixed two-second wait stands in for the game's distant teleport, which waits for the area
    /// around the target to load before moving the player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] void UpdateTeleport(float dt) { if (m_teleporting && (m_teleportTimer += dt) > 2f) { transform.position = m_teleportTargetPos; transform.rotation = m_teleportTargetRot; m_teleporting = false; } }
    // Removes the removable piece that the camera looks at, within 50 m.
    [MethodImpl(MethodImplOptions.NoInlining)] bool RemovePiece()
    {
        GameCamera camera = GameCamera.instance;
        if (!camera || !Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit hit, 50f, LayerMask.GetMask("piece"))) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (!piece || !piece.m_canBeRemoved) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear) wear.Remove(); else ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f, m_viewAngle = 90f, m_alertRange = 9999f;
    public bool m_aggravatable;
    public EffectList m_idleSound = new EffectList();
    protected bool m_alerted;
    public bool IsAlerted() => m_alerted;
    // Players, their spawns and tamed creatures side together; animals and Dvergr fight no one; other factions fight each other.
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        bool pa = a.GetFaction() is Character.Faction.Players or Character.Faction.PlayerSpawned || a.IsTamed();
        bool pb = b.GetFaction() is Character.Faction.Players or Character.Faction.PlayerSpawned || b.IsTamed();
        if (pa && pb) return false;
        bool neutral = a.GetFaction() is Character.Faction.AnimalsVeg or Character.Faction.Dverger || b.GetFaction() is Character.Faction.AnimalsVeg or Character.Faction.Dverger;
        return !neutral && (pa != pb || a.GetFaction() != b.GetFaction());
    }
}
public class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects = true, m_fleeIfHurtWhenTargetCantBeReached = true;
    public float m_maxChaseDistance, m_minAttackInterval, m_fleeIfLowHealth;
    Character m_targetCreature; GameObject m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    // In range, inside the view cone (or alerted), and nothing solid in between.
    public bool CanSeeTarget(Character target)
    {
        if (!target) return false;
        var self = GetComponent<Character>();
        Vector3 eye = self ? self.GetEyePoint() : transform.position, to = target.GetCenterPoint() - eye;
        if (to.magnitude > m_viewRange) return false;
        if (!m_alerted && Vector3.Angle(transform.forward, Vector3.ProjectOnPlane(to, Vector3.up)) > m_viewAngle * 0.5f) return false;
        return !Physics.Raycast(eye, to.normalized, out var hit, to.magnitude, LayerMask.GetMask("Default", "static_solid", "piece", "terrain")) || hit.collider && hit.collider.GetComponentInParent<Character>() == target;
    }
    // Walks toward the follow target until within 3 m, else looks at the target creature.
    [MethodImpl(MethodImplOptions.NoInlining)] public bool UpdateAI(float dt)
    {
        var self = GetComponent<Character>();
        if (!self || self.IsDead()) return false;
        if (m_follow) { var to = Vector3.ProjectOnPlane(m_follow.transform.position - transform.position, Vector3.up); self.SetMoveDir(to.magnitude > 3f ? to.normalized : Vector3.zero); }
        else if (m_targetCreature) self.SetLookDir(m_targetCreature.GetCenterPoint() - self.GetEyePoint());
        return true;
    }
    void SetAlerted(bool alert) => m_alerted = alert;
}
public class AnimalAI : BaseAI { }
public class Tameable : MonoBehaviour { }
public class Projectile : MonoBehaviour
{
    Character m_owner;
    // Never the owner itself, and characters only when they are the owner's enemies.
    [MethodImpl(MethodImplOptions.NoInlining)] bool IsValidTarget(IDestructible destr) => destr != null && (!(destr is Character c) || !m_owner || c != m_owner && BaseAI.IsEnemy(m_owner, c));
}
public class VisEquipment : MonoBehaviour { public SkinnedMeshRenderer m_bodyModel; public Transform m_helmet, m_rightHand; }
public class CharacterDrop : MonoBehaviour { }
public class FootStep : MonoBehaviour { }
public class NpcTalk : MonoBehaviour { }
public class Chair : MonoBehaviour { }

public class Trader : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "";
    public float m_hoverOffset;
    public class TradeItem { public ItemDrop m_prefab; public string m_name = ""; public int m_stack = 1; public int m_price; public string m_requiredGlobalKey = ""; public string m_tooltip = ""; public EffectList m_buyPlayerEffects = new EffectList(); }
    public List<TradeItem> m_items = new List<TradeItem>();
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid character, bool hold, bool alt) { if (hold) return false; if (StoreGui.instance) StoreGui.instance.Show(this); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)] public List<TradeItem> GetAvailableItems() => m_items.FindAll(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey));
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnBought(TradeItem item) { }
    public void OnSold() { }
}

// The save file holds the profile's player id and the player data (custom data, then inventory).
public class PlayerProfile
{
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public string m_filename = "";
    long m_playerID = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
    byte[] m_playerData = new byte[0];
    public PlayerProfile(string filename = "", FileHelpers.FileSource source = FileHelpers.FileSource.Local) { m_filename = filename; m_fileSource = source; }
    public string GetFilename() => m_filename;
    public long GetPlayerID() => m_playerID;
    string FilePath => System.IO.Path.Combine(Utils.GetSaveDataPath(m_fileSource), m_filename + ".fch");
    [MethodImpl(MethodImplOptions.NoInlining)] public void SavePlayerData(Player player)
    {
        var p = new ZPackage();
        p.Write(player.m_customData.Count); foreach (var kv in player.m_customData) { p.Write(kv.Key); p.Write(kv.Value); }
        player.GetInventory().Save(p); m_playerData = p.GetArray();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Save()
    {
        System.IO.Directory.CreateDirectory(Utils.GetSaveDataPath(m_fileSource));
        var p = new ZPackage(); p.Write(m_playerID); p.Write(m_playerData);
        System.IO.File.WriteAllBytes(FilePath, p.GetArray()); return true;
    }
    public bool Load()
    {
        if (!System.IO.File.Exists(FilePath)) return false;
        try { var p = new ZPackage(System.IO.File.ReadAllBytes(FilePath)); long id = p.ReadLong(); m_playerData = p.ReadByteArray(); m_playerID = id; return true; }
        catch (Exception) { return false; }
    }
}
