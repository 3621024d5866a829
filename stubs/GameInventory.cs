// Stand-in for the game's item and inventory types, written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public override string ToString() => "(" + x + ", " + y + ")";
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
}
public struct Vector2s { public short x, y; public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; } }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable }
        public enum AnimationState { Unarmed, OneHanded, Bow, Crossbow }
        public class SharedData
        {
            public string m_name = ""; public string m_description = ""; public ItemType m_itemType = ItemType.Material; public int m_maxStackSize = 1; public int m_maxQuality = 1; public int m_value; public float m_weight = 1f; public bool m_teleportable = true; public bool m_questItem; public Sprite[] m_icons = new Sprite[0];
            public float m_food; public string m_ammoType = "";
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Attack m_attack = new Attack();
            public float m_aiAttackRange = 2f, m_aiAttackInterval = 2f;
            public EffectList m_startEffect = new EffectList(), m_triggerEffect = new EffectList();
            public PieceTable m_buildPieces;
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped, m_pickedUp, m_cheated;
        public Vector2i m_gridPos;
        public long m_crafterID; public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); c.m_customData = new Dictionary<string, string>(m_customData); return c; }
        public bool IsEquipable() => m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Trophy && m_shared.m_itemType != ItemType.Misc;
        public float GetWeight() => m_shared.m_weight * m_stack;
        string PrefabName() => m_dropPrefab ? m_dropPrefab.name : m_shared.m_name;

        // Writes the per-stack state; shared data is not written, the reader takes it from the prefab.
        public void Save(ZPackage pkg)
        {
            pkg.Write(PrefabName()); pkg.Write(m_stack); pkg.Write(m_durability); pkg.Write(m_gridPos.x); pkg.Write(m_gridPos.y); pkg.Write(m_equipped); pkg.Write(m_quality); pkg.Write(m_variant);
            pkg.Write(m_crafterID); pkg.Write(m_crafterName); pkg.Write(m_worldLevel); pkg.Write(m_pickedUp); pkg.Write(m_cheated);
            pkg.Write(m_customData.Count); foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }

        // Reads what Save wrote (this stand-in has one format for every version) and returns the
        // prefab's name hash with the item; a prefab known to ObjectDB lends its shared data.
        public static (int prefab, ItemData item) Load(ZPackage pkg, int version)
        {
            string name = pkg.ReadString();
            var proto = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            var i = new ItemData { m_dropPrefab = proto, m_shared = proto && proto.GetComponent<ItemDrop>() is { } d ? d.m_itemData.m_shared : new SharedData { m_name = name } };
            i.m_stack = pkg.ReadInt(); i.m_durability = pkg.ReadSingle(); i.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()); i.m_equipped = pkg.ReadBool(); i.m_quality = pkg.ReadInt(); i.m_variant = pkg.ReadInt();
            i.m_crafterID = pkg.ReadLong(); i.m_crafterName = pkg.ReadString(); i.m_worldLevel = pkg.ReadInt(); i.m_pickedUp = pkg.ReadBool(); i.m_cheated = pkg.ReadBool();
            for (int c = pkg.ReadInt(); c > 0; c--) i.m_customData[pkg.ReadString()] = pkg.ReadString();
            return (ObjectDB.NameHash(name), i);
        }
    }
    /// <summary>
    /// This stub builds a bare GameObject and ignores the rotation, whereas the game instantiates
    /// the item's drop prefab with its network view.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 pos, Quaternion rot) { var go = new GameObject(item.m_shared.m_name); var d = go.AddComponent<ItemDrop>(); d.m_itemData = item.Clone(); d.m_itemData.m_stack = amount; go.transform.position = pos; return d; }
}

public class Inventory
{
    string m_name; int m_width, m_height; Sprite m_bkg;
    List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    /// <summary>
    /// The matchWorldLevel argument is ignored here, so stacks of every world level are counted;
    /// the game can restrict the count to matching world levels.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab && i.m_dropPrefab.name == name : i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality));
    public bool ItemCheated(string name) => m_inventory.Any(i => i.m_shared.m_name == name && i.m_cheated);
    // Silent changes skip the listener; nothing else is cached here, so the second flag changes nothing.
    void Changed(bool silent = false, bool keepCaches = false) { if (!silent) m_onChanged?.Invoke(); }
    ItemDrop.ItemData FindFreeStack(string name, int quality, int worldLevel) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == worldLevel && i.m_stack < i.m_shared.m_maxStackSize);
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = topFirst ? 0 : m_height - 1; topFirst ? y < m_height : y >= 0; y += topFirst ? 1 : -1)
            for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] bool TopFirst(ItemDrop.ItemData item) => item.IsEquipable();
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_worldLevel == item.m_worldLevel).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        return room + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        while (item.m_stack > 0)
        {
            var free = FindFreeStack(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
            if (free == null) break;
            int n = Math.Min(item.m_stack, free.m_shared.m_maxStackSize - free.m_stack); free.m_stack += n; item.m_stack -= n;
        }
        if (item.m_stack > 0) { item.m_gridPos = FindEmptySlot(TopFirst(item)); m_inventory.Add(item); }
        Changed(); return true;
    }
    // Makes stacks of the named item prefab and adds them; returns the last stack made, or null when the
    // prefab is unknown or nothing fits.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (!prefab || !prefab.TryGetComponent(out ItemDrop drop)) return null;
        ItemDrop.ItemData last = null;
        while (stack > 0)
        {
            var i = drop.m_itemData.Clone();
            i.m_dropPrefab = prefab; i.m_quality = quality; i.m_variant = variant; i.m_crafterID = crafterID; i.m_crafterName = crafterName ?? "";
            i.m_worldLevel = Game.m_worldLevel; i.m_equipped = false;
            i.m_stack = Math.Min(stack, Math.Max(1, i.m_shared.m_maxStackSize)); stack -= i.m_stack;
            if (!AddItem(i)) break;
            last = i;
        }
        return last;
    }
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y);
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality || at.m_worldLevel != item.m_worldLevel || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
        }
        else { var c = item.Clone(); c.m_stack = amount; c.m_gridPos = new Vector2i(x, y); m_inventory.Add(c); }
        Changed(); return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item) { if (!m_inventory.Remove(item)) return false; Changed(); return true; }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(); return true;
    }
    /// <summary>
    /// The worldLevelBased argument is ignored in this stub, so matching stacks of any world level
    /// are drawn from, in list order.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        { int n = Math.Min(amount, i.m_stack); i.m_stack -= n; amount -= n; if (i.m_stack <= 0) m_inventory.Remove(i); if (amount <= 0) break; }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    { if (CanAddItem(item)) { fromInventory.RemoveItem(item); AddItem(item); } }
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount); return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    { foreach (var i in fromInventory.GetAllItems().ToList()) if (CanAddItem(i)) { fromInventory.RemoveItem(i); AddItem(i); } }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (var i in fromInventory.GetAllItems().ToList())
        {
            if (CountItems(i.m_shared.m_name) == 0) continue;
            while (i.m_stack > 0 && FindFreeStack(i.m_shared.m_name, i.m_quality, i.m_worldLevel) is { } s)
            { int n = Math.Min(i.m_stack, s.m_shared.m_maxStackSize - s.m_stack); s.m_stack += n; i.m_stack -= n; moved += n; }
            if (i.m_stack <= 0) fromInventory.m_inventory.Remove(i);
        }
        fromInventory.Changed(); Changed(); return moved;
    }
    public void Save(ZPackage pkg) { pkg.Write(m_inventory.Count); foreach (var i in m_inventory) i.Save(pkg); }
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_inventory.Add(ItemDrop.ItemData.Load(pkg, 0).item);
        Changed();
    }
}

public class Container : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Container"; public int m_width = 4, m_height = 2; public Sprite m_bkg;
    public ZNetView m_nview; public Piece m_piece;
    Inventory m_inventory; bool m_inUse, m_loading;
    // The items live in the object's ZDO: saved by the owner on every change, loaded when an instance wakes.
    // The saved form is a format version (below 108: the item count is an int), then the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() { m_nview = GetComponent<ZNetView>(); m_inventory = new Inventory(m_name, m_bkg, m_width, m_height); m_inventory.m_onChanged = OnContainerChanged; Load(); }
    void OnContainerChanged() { if (!m_loading && IsOwner() && m_nview && m_nview.IsValid()) Save(); }
    void Save() { var pkg = new ZPackage(); pkg.Write(106); m_inventory.Save(pkg); m_nview.GetZDO().Set("items", pkg.GetArray()); }
    void Load()
    {
        byte[] data = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ZDOVars.s_items) : null;
        if (data == null) return;
        var pkg = new ZPackage(data); pkg.ReadInt();
        m_loading = true; m_inventory.Load(pkg); m_loading = false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public Inventory GetInventory() => m_inventory;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool IsOwner() => !m_nview || m_nview.IsOwner();
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetInUse(bool inUse) => m_inUse = inUse;
    public bool IsInUse() => m_inUse;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool StackAll() { var p = Player.m_localPlayer; if (!p) return false; return m_inventory.StackAll(p.GetInventory(), true) > 0; }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid character, bool hold, bool alt) { if (hold) return false; if (InventoryGui.instance) InventoryGui.instance.Show(this, 1); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); m_recipes = new List<Recipe>(other.m_recipes); }
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(i => i && NameHash(i.name) == hash);
    // Same value in every process and run, unlike string.GetHashCode.
    internal static int NameHash(string s) => (s ?? "").GetStableHashCode();
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item; public bool m_enabled = true; public int m_minStationLevel = 1;
}
