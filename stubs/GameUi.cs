// Stand-in for the game's UI types, written from the plug-in's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_shown.Add(text);
}

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public string Localize(string text, params string[] words)
    {
        foreach (var kv in m_translations) text = text.Replace("$" + kv.Key, kv.Value);
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), words[i]);
        return text;
    }
}

public class UITooltip : MonoBehaviour { public string m_topic = "", m_text = ""; public void Set(string topic, string text) { m_topic = topic; m_text = text; } }
public class ScrollRectEnsureVisible : MonoBehaviour { }

public class InventoryGrid : MonoBehaviour
{
    Inventory m_inventory;
    public void SetInventory(Inventory inv) => m_inventory = inv;
    public Inventory GetInventory() => m_inventory;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) => m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid, m_containerGrid;
    Container m_currentContainer; bool m_visible;
    public static bool IsVisible() => instance && instance.m_visible;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Show(Container container, int activeGroup = 1) { m_visible = true; m_currentContainer = container; if (container && m_containerGrid) m_containerGrid.SetInventory(container.GetInventory()); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Hide() { CloseContainer(); m_visible = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CloseContainer() { if (m_currentContainer) m_currentContainer.SetInUse(false); m_currentContainer = null; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateContainer(Player player) { }
    public bool IsContainerOpen() => m_currentContainer != null;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_sellButton;
    Trader m_trader; Trader.TradeItem m_selectedItem; List<GameObject> m_itemList = new List<GameObject>(); List<Trader.TradeItem> m_items = new List<Trader.TradeItem>();
    public static bool IsVisible() => instance && instance.m_trader;
    public void Show(Trader trader) { m_trader = trader; FillList(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Hide() { m_trader = null; m_selectedItem = null; }
    [MethodImpl(MethodImplOptions.NoInlining)] void FillList() { m_items = m_trader ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>(); }
    [MethodImpl(MethodImplOptions.NoInlining)] void SelectItem(int index, bool center) { m_selectedItem = index >= 0 && index < m_items.Count ? m_items[index] : null; }
    [MethodImpl(MethodImplOptions.NoInlining)] void BuySelectedItem() { if (m_selectedItem != null && m_trader) m_trader.OnBought(m_selectedItem); }
    [MethodImpl(MethodImplOptions.NoInlining)] ItemDrop.ItemData GetSellableItem() => null;
    [MethodImpl(MethodImplOptions.NoInlining)] void SellItem() { }
    [MethodImpl(MethodImplOptions.NoInlining)] void UpdateSellButton() { }
}

namespace Valheim.GUIFramework { public class GuiScrollbar : MonoBehaviour { } }
