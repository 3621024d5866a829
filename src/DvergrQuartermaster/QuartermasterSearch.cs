/*
 * Keeps one search bar per Container, built on first Open under the inventory GUI and reused while
 * its root object lives. The Previous and Next buttons turn the bank page through
 * QuartermasterPlugin, passing a name filter when the field has text. The page label is refreshed
 * from VisibleBankPages after every container panel update. Bars are hidden on Close or when the
 * inventory GUI hides, but stay in the dictionary.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DvergrQuartermaster;

// The bank view's search field and page buttons. UI objects are made once per container view.
internal static class QuartermasterSearch
{
    sealed class Bar { internal GameObject Root; internal InputField Field; internal Text Label; }
    /// <summary>
    /// An entry whose Root has been destroyed counts as missing, and Open builds it again.
    /// </summary>
    static readonly Dictionary<Container, Bar> bars = new();

    internal static void Open(InventoryGui gui, Container container)
    {
        if (!gui || !container) return;
        if (!bars.TryGetValue(container, out Bar bar) || !bar.Root)
        {
            bar = new Bar { Root = new GameObject("Dvergr bank search") };
            bar.Root.transform.SetParent(gui.transform, false);
            bar.Field = new GameObject("Search").AddComponent<InputField>();
            bar.Field.transform.SetParent(bar.Root.transform, false);
            bar.Label = new GameObject("Page").AddComponent<Text>();
            bar.Label.transform.SetParent(bar.Root.transform, false);
            AddButton(bar, "Previous", -1);
            AddButton(bar, "Next", 1);
            bars[container] = bar;
        }
        // Each Open clears the field, so a new visit starts unfiltered.
        bar.Field.text = "";
        bar.Root.SetActive(true);
        ShowPage(bar);
    }

    static void AddButton(Bar bar, string name, int step)
    {
        var button = new GameObject(name).AddComponent<Button>();
        button.transform.SetParent(bar.Root.transform, false);
        button.onClick.AddListener(() =>
        {
            // The filter is read and trimmed at click time; blank text turns the page without a
            // filter.
            string filter = bar.Field.text.Trim();
            if (filter.Length == 0) QuartermasterPlugin.TurnBankPage(step);
            else QuartermasterPlugin.TurnBankPage(step, item => Matches(item, filter));
        });
    }

    static bool Matches(ItemDrop.ItemData item, string filter)
    {
        // Case-insensitive substring match on the localized name, or the raw name token without
        // Localization, or on the drop prefab's name. Example: "wood" matches a prefab named
        // "Wood".
        string name = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
        return name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
               item.m_dropPrefab && item.m_dropPrefab.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static void ShowPage(Bar bar)
    {
        var (page, count) = QuartermasterPlugin.VisibleBankPages();
        // Pages are zero-based; the count shown is at least 1, so page 0 of 0 reads "Page 1/1".
        bar.Label.text = $"Page {page + 1}/{Math.Max(count, 1)}";
    }

    internal static void Close(Container container)
    {
        if (container && bars.TryGetValue(container, out Bar bar) && bar.Root) bar.Root.SetActive(false);
    }

    /// <summary>
    /// True only for a shown bar whose field has non-blank text.
    /// </summary>
    internal static bool HasFilter(Container container) =>
        container && bars.TryGetValue(container, out Bar bar) && bar.Field &&
        bar.Root.activeSelf && bar.Field.text.Trim().Length > 0;

    internal static void ShowPageSearchMiss(int step) =>
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            step < 0 ? "No earlier bank page holds that item." : "No later bank page holds that item.");

    // The panel refreshes each frame, so the page label follows upgrades and the host's page answers.
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    static class ShowPageOnUpdate
    {
        static void Postfix()
        {
            foreach (var bar in bars.Values) if (bar.Root && bar.Root.activeSelf) ShowPage(bar);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    static class CloseOnHide
    {
        static void Postfix()
        {
            foreach (var bar in bars.Values) if (bar.Root) bar.Root.SetActive(false);
        }
    }
}
