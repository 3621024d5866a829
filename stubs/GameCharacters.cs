// Stand-in for the game's character types, written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface IDestructible { }
public class HitData { public Vector3 m_point, m_dir; public bool m_ranged; public float m_pushForce; }
public class Attack { }

public class Character : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public ZNetView m_nview;
    public bool IsDead() => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => m_name;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon); }
}
public class Skills { public enum SkillType { None } }

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected Attack m_currentAttack;
    public Inventory GetInventory() => m_inventory;
    [MethodImpl(MethodImplOptions.NoInlining)] public void GiveDefaultItems() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnAttackTrigger() { }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    Vector3 m_teleportTargetPos; Quaternion m_teleportTargetRot; float m_teleportTimer; bool m_teleporting;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => false;
    public long GetPlayerID() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong("playerID") : 0;
    public string GetPlayerName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool HaveRequirements(Piece piece, RequirementMode mode) { foreach (var r in piece.m_resources) if (r.m_resItem && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount) return false; return true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdatePlacement(bool takeInput, float dt) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool TryPlacePiece(Piece piece) => HaveRequirements(piece, RequirementMode.CanBuild);
    [MethodImpl(MethodImplOptions.NoInlining)] public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1) { foreach (var r in requirements) if (r.m_resItem) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * multiplier); }
    [MethodImpl(MethodImplOptions.NoInlining)] void UpdateTeleport(float dt) { if (m_teleporting && (m_teleportTimer += dt) > 2f) { transform.position = m_teleportTargetPos; transform.rotation = m_teleportTargetRot; m_teleporting = false; } }
    [MethodImpl(MethodImplOptions.NoInlining)] bool RemovePiece() => false;
}

public class BaseAI : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool IsEnemy(Character a, Character b) => a != b;
}
public class MonsterAI : BaseAI
{
    Character m_targetCreature; bool m_alerted;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool UpdateAI(float dt) => true;
    void SetAlerted(bool alert) => m_alerted = alert;
}
public class Projectile : MonoBehaviour
{
    Character m_owner;
    [MethodImpl(MethodImplOptions.NoInlining)] bool IsValidTarget(IDestructible destr) => destr != null;
}
public class VisEquipment : MonoBehaviour { }

public class Trader : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "";
    public class TradeItem { public ItemDrop m_prefab; public int m_stack = 1; public int m_price; public string m_requiredGlobalKey = ""; }
    public List<TradeItem> m_items = new List<TradeItem>();
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid character, bool hold, bool alt) { if (hold) return false; if (StoreGui.instance) StoreGui.instance.Show(this); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)] public List<TradeItem> GetAvailableItems() => m_items.FindAll(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey));
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnBought(TradeItem item) { }
}

public class PlayerProfile
{
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public string m_filename = "";
    byte[] m_playerData = new byte[0];
    public PlayerProfile(string filename = "", FileHelpers.FileSource source = FileHelpers.FileSource.Local) { m_filename = filename; m_fileSource = source; }
    public string GetFilename() => m_filename;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SavePlayerData(Player player) { var p = new ZPackage(); player.GetInventory().Save(p); m_playerData = p.GetArray(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Save() { System.IO.Directory.CreateDirectory(Utils.GetSaveDataPath(m_fileSource)); System.IO.File.WriteAllBytes(System.IO.Path.Combine(Utils.GetSaveDataPath(m_fileSource), m_filename + ".fch"), m_playerData); return true; }
}
