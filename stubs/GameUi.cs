// Stand-in for the game's UI types, written from the plug-in's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Valheim.GUIFramework;

/// <summary>
/// Imitates the game's message HUD, localization, inventory and store panels, text viewer, popups
/// and camera as Unity components that keep their state in plain fields and lists instead of
/// drawing the real interface. Panels whose parts are unset build bare child objects for them in
/// Awake, so buttons and grids exist without the game's prefabs.
/// </summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();
    void Awake() => instance = this;
    /// <summary>
    /// Only records the text in m_shown: the type, amount and icon are ignored and nothing is
    /// drawn, unlike the game, which puts the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_shown.Add(text);
}

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    static readonly Regex s_token = new Regex(@"\$([A-Za-z_][A-Za-z0-9_]*)");
    // Known $tokens are replaced by their translation, then $1..$n by the given words.
    public string Localize(string text, params string[] words)
    {
        if (text == null) return null;
        text = s_token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Value);
        for (int i = words.Length - 1; i >= 0; i--) text = text.Replace("$" + (i + 1), words[i]);
        return text;
    }
}

public class UITooltip : MonoBehaviour { public string m_topic = "", m_text = ""; }
public class ScrollRectEnsureVisible : MonoBehaviour { }

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public GuiScrollbar m_scrollbar;
    public ScrollRectEnsureVisible m_ensureVisible;
    Inventory m_inventory;
    void Awake()
    {
        if (m_gridRoot) return;
        var root = new GameObject("Root"); m_gridRoot = root.AddComponent<RectTransform>(); m_gridRoot.SetParent(transform, false);
    }
    public Inventory GetInventory() => m_inventory;
    // Binds the grid to an inventory and sizes its content to one element per slot.
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        // The player and drag item are ignored and no slot elements are built here, unlike the
        // game's grid, which fills its root with one element per slot.
        m_inventory = inventory;
        if (m_gridRoot && inventory != null) m_gridRoot.sizeDelta = new Vector2(inventory.GetWidth() * m_elementSpace, inventory.GetHeight() * m_elementSpace);
    }
    // Scrolls the content back to its top.
    public void ResetView() { if (m_gridRoot) m_gridRoot.anchoredPosition3D = Vector3.zero; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) => m_inventory != null && m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_container;
    public Text m_containerName;
    public Button m_takeAllButton, m_stackAllButton;
    public InventoryGrid m_containerGrid;
    public InventoryGrid ContainerGrid => m_containerGrid;
    Container m_currentContainer; bool m_visible; int m_activeGroup;
    ItemDrop.ItemData m_dragItem; Inventory m_dragInventory; int m_dragAmount = 1;
    static T Child<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name); go.AddComponent<RectTransform>(); go.transform.SetParent(parent, false);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }
    // The panel parts the game's prefab would carry are made here when not set.
    void Awake()
    {
        instance = this;
        if (!m_container) { m_container = Child<RectTransform>(transform, "Container"); m_container.gameObject.SetActive(false); }
        if (!m_containerName) m_containerName = Child<Text>(m_container, "Name");
        if (!m_takeAllButton) m_takeAllButton = Child<Button>(m_container, "TakeAll");
        if (!m_stackAllButton) m_stackAllButton = Child<Button>(m_container, "StackAll");
        if (!m_containerGrid) m_containerGrid = Child<InventoryGrid>(m_container, "ContainerGrid");
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton.onClick.AddListener(OnStackAll);
    }
    // Take all moves the open container's items into the bag; stack all tops up its stacks from the bag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnTakeAll()
    {
        if (!m_currentContainer || !Player.m_localPlayer) return;
        SetupDragItem(null, null, 1);
        Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnStackAll()
    {
        if (!m_currentContainer || !Player.m_localPlayer) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.StackAll();
    }
    public bool IsContainerOpen() => m_currentContainer;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true; m_activeGroup = activeGroup; m_currentContainer = container;
        UpdateContainer(Player.m_localPlayer);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Hide() { CloseContainer(); SetupDragItem(null, null, 1); m_visible = false; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        if (m_containerGrid) m_containerGrid.UpdateInventory(null, null, null);
        if (m_container) m_container.gameObject.SetActive(false);
    }
    // Shows the open container's panel bound to its inventory; a container destroyed meanwhile is closed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (!m_currentContainer) { if ((object)m_currentContainer != null) CloseContainer(); else if (m_container) m_container.gameObject.SetActive(false); return; }
        if (m_container) m_container.gameObject.SetActive(m_visible);
        if (m_containerName) m_containerName.text = Localization.instance.Localize(m_currentContainer.GetHoverName());
        if (m_containerGrid) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, m_dragItem);
    }
    // The stack held on the cursor; a null item drops the hold.
    void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item; m_dragInventory = item == null ? null : inventory; m_dragAmount = item == null ? 1 : amount;
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public Button m_sellButton;
    public ItemDrop m_coinPrefab;
    public float m_hideDistance = 5f;
    public EffectList m_sellEffects = new EffectList();
    Trader m_trader; Trader.TradeItem m_selectedItem;
    List<GameObject> m_itemList = new List<GameObject>(); List<Trader.TradeItem> m_items = new List<Trader.TradeItem>();
    // The panel parts the game's prefab would carry are made here when not set.
    void Awake()
    {
        instance = this;
        if (!m_rootPanel) { m_rootPanel = new GameObject("Store"); m_rootPanel.transform.SetParent(transform, false); m_rootPanel.SetActive(false); }
        if (!m_sellButton) { var go = new GameObject("Sell"); go.transform.SetParent(m_rootPanel.transform, false); m_sellButton = go.AddComponent<Button>(); go.AddComponent<UITooltip>(); }
    }
    string CoinName => m_coinPrefab ? m_coinPrefab.m_itemData.m_shared.m_name : "$item_coins";
    public void Show(Trader trader)
    {
        if (!m_coinPrefab && ObjectDB.instance && ObjectDB.instance.GetItemPrefab("Coins") is { } coins) m_coinPrefab = coins.GetComponent<ItemDrop>();
        m_trader = trader; m_rootPanel.SetActive(true); FillList();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Hide() { m_trader = null; m_selectedItem = null; m_rootPanel.SetActive(false); }
    // One list entry per item the trader offers now; the selection is kept when still offered.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FillList()
    {
        foreach (GameObject entry in m_itemList) Destroy(entry);
        m_itemList.Clear();
        m_items = m_trader ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
        foreach (Trader.TradeItem item in m_items)
        {
            var entry = new GameObject(item.m_prefab ? item.m_prefab.name : "item"); entry.transform.SetParent(m_rootPanel.transform, false); m_itemList.Add(entry);
        }
        SelectItem(Mathf.Max(0, m_items.IndexOf(m_selectedItem)), false);
        UpdateSellButton();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] void SelectItem(int index, bool center) { m_selectedItem = index >= 0 && index < m_items.Count ? m_items[index] : null; }
    // Pays the price in coins from the local player's bag and hands over the selected stack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedItem == null || !m_trader || !player || !m_selectedItem.m_prefab) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData bought = m_selectedItem.m_prefab.m_itemData.Clone();
        bought.m_stack = m_selectedItem.m_stack; bought.m_dropPrefab = m_selectedItem.m_prefab.gameObject; bought.m_worldLevel = Game.m_worldLevel;
        if (inventory.CountItems(CoinName) < m_selectedItem.m_price || !inventory.CanAddItem(bought)) return;
        inventory.RemoveItem(CoinName, m_selectedItem.m_price);
        inventory.AddItem(bought);
        m_trader.OnBought(m_selectedItem);
        FillList();
    }
    // The first item in the local player's bag that has a coin value.
    [MethodImpl(MethodImplOptions.NoInlining)]
    ItemDrop.ItemData GetSellableItem()
    {
        Player player = Player.m_localPlayer;
        return player ? player.GetInventory().GetAllItems().Find(i => i.m_shared.m_value > 0) : null;
    }
    // Sells the whole sellable stack for its value in coins.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SellItem()
    {
        Player player = Player.m_localPlayer; ItemDrop.ItemData item = GetSellableItem();
        if (item == null || !m_coinPrefab) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData coins = m_coinPrefab.m_itemData.Clone();
        coins.m_stack = item.m_shared.m_value * item.m_stack; coins.m_dropPrefab = m_coinPrefab.gameObject;
        inventory.RemoveItem(item);
        if (!inventory.AddItem(coins)) { inventory.AddItem(item); return; }
        player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_sold", item.m_stack == 1 ? item.m_shared.m_name : item.m_stack + "x" + item.m_shared.m_name, coins.m_stack.ToString()));
        FillList();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] void UpdateSellButton() { if (m_sellButton) m_sellButton.interactable = GetSellableItem() != null; }
}

public class TextViewer : MonoBehaviour
{
    public enum Style { Raven }
    public static TextViewer instance;
    public Style m_style; public string m_topic = "", m_text = ""; public bool m_autoHide, m_visible;
    void Awake() => instance = this;
    public void ShowText(Style style, string topic, string text, bool autoHide)
    {
        // Only stores the localized topic and text and marks the viewer visible; no panel is
        // shown, unlike the game's text viewer.
        m_style = style; m_topic = Localization.instance.Localize(topic); m_text = Localization.instance.Localize(text); m_autoHide = autoHide; m_visible = true;
    }
}

public delegate void PopupButtonCallback();

// The popups on screen, newest last; a host answers the top one through its callbacks.
public static class UnifiedPopup
{
    public static readonly List<YesNoPopup> m_popups = new List<YesNoPopup>();
    public static void Push(YesNoPopup popup) => m_popups.Add(popup);
    public static void Pop() { if (m_popups.Count > 0) m_popups.RemoveAt(m_popups.Count - 1); }
}

public class YesNoPopup
{
    public readonly string m_header, m_text;
    public readonly PopupButtonCallback m_yesCallback, m_noCallback;
    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool localizeHeader = true)
    {
        m_header = localizeHeader ? Localization.instance.Localize(header) : header;
        m_text = localizeText ? Localization.instance.Localize(text) : text;
        m_yesCallback = yesCallback; m_noCallback = noCallback;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
}

namespace Valheim.GUIFramework { public class GuiScrollbar : MonoBehaviour { } }
