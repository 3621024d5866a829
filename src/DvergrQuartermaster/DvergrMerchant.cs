/*
 * Turns a prefab into a dvergr shopkeeper by attaching this component with a shop kind and a
 * disabled Trader, then uses Harmony patches on Trader and StoreGui to route the game's store
 * through it. Interacting opens the store, or a Roggi guide, and for every shop except Goods the
 * offers are swapped for SpecialistStock. Selling goes through FirstSale, which picks the first
 * bag item this shop pays for whose coins fit, and PaySale, which pays coins before it removes the
 * goods. The sell button tooltip is rewritten per sale and restored when a plain store shows it or
 * the store hides. Voice lines share an 8 second cooldown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace DvergrQuartermaster
{
    sealed class DvergrMerchant : MonoBehaviour
    {
        internal enum Shop { Trophies, Crops, Goods, Hunting, None }

        [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
        static class OpenMerchant
        {
            /// <summary>
            /// For any trader carrying this component the vanilla Interact is skipped. __result
            /// becomes true only when the local player, alive, not teleporting, not in a cutscene
            /// and not holding, actually gets the store or guide.
            /// </summary>
            static bool Prefix(Trader __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                if (!__instance.TryGetComponent(out DvergrMerchant dvergr)) return true;
                // A refusal from DvergrBuildInvestment ends with __result false. A Roggi that
                // shows its guide replaces the store window, but the voice still plays.
                if (!hold && character is Player player && player == Player.m_localPlayer && StoreGui.instance && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene()) { if (!DvergrBuildInvestment.AllowInteraction(__instance.gameObject, player)) return false; if (!__instance.TryGetComponent(out Roggi roggi) || !roggi.TryShowGuide(player, alt)) StoreGui.instance.Show(__instance); dvergr.PlayVoice(); __result = true; }
                return false;
            }
        }
        [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverText))]
        static class RoggiPrompt { static void Postfix(Trader __instance, ref string __result) { if (__instance.TryGetComponent(out Roggi roggi)) __result = roggi.HoverText(Player.m_localPlayer); } }

        /// <summary>
        /// SerializeField keeps the shop kind on the prefab, so instances made from it carry the
        /// value Attach set.
        /// </summary>
        [SerializeField] DvergrMerchant.Shop shop;
        Animator animator;
        /// <summary>
        /// Unscaled time before which PlayVoice stays silent.
        /// </summary>
        float nextVoice;

        /// <summary>
        /// The Piece name becomes the trader name, so the prefab must already have a Piece. Only
        /// Goods gets a fixed item list; the other shops get their offers from the
        /// GetAvailableItems patch. The Trader is disabled, so Unity does not run its update
        /// methods, while the patches still reach it through direct calls.
        /// </summary>
        internal static void Attach(GameObject prefab, Shop shop)
        {
            prefab.AddComponent<DvergrMerchant>().shop = shop;
            Trader trader = prefab.AddComponent<Trader>();
            trader.m_name = prefab.GetComponent<Piece>().m_name;
            if (shop == Shop.Goods) trader.m_items = GoodsCatalog.Offers();
            trader.m_hoverOffset = 1f;
            trader.enabled = false;
        }
        void Start()
        {
            animator = GetComponentInChildren<Animator>(true);
            DvergrPresentation.Stand(animator);
        }
        /// <summary>
        /// LateUpdate runs after Unity's animation step each frame, so the idle pose is laid over
        /// whatever the animator produced.
        /// </summary>
        void LateUpdate()
        {
            DvergrPresentation.MaintainIdlePose(animator);
        }
        void PlayVoice()
        {
            if (Time.unscaledTime < nextVoice) return;
            // Unscaled time ignores time scale. Example: a voice at 10.0 blocks others until 18.0.
            nextVoice = Time.unscaledTime + 8f;
            DvergrPresentation.PlayNativeVoice(transform);
        }
        static DvergrMerchant For(Trader trader) => trader ? trader.GetComponent<DvergrMerchant>() : null;
        /// <summary>
        /// Checked again when a buy or sell happens: the panel must be shown, the player alive and
        /// not teleporting, and within the store's hide distance of the trader.
        /// </summary>
        static bool IsCurrentShop(StoreGui gui, Trader trader, Player player)
        {
            return gui && gui.m_rootPanel.activeInHierarchy && trader && player && !player.IsDead() && !player.IsTeleporting()
                && Vector3.Distance(player.transform.position, trader.transform.position) <= gui.m_hideDistance;
        }
        /// <summary>
        /// Room is the coin stack size times bag width times the rows TransferRows allows, or
        /// int.MaxValue with no coin prefab. Items from a lower world level, or paying 0, are
        /// skipped. If the whole stack pays more than the room, the sale drops to one unit, and
        /// that unit is taken only if its own payout fits; otherwise the search moves to the next
        /// item.
        /// </summary>
        ItemDrop.ItemData FirstSale(Player player, ItemDrop coin, out int amount, out int payout)
        {
            amount = 0; payout = 0;
            if (!player) return null;
            Inventory inventory = player.GetInventory();
            // Multiplied as long so the product cannot wrap around int. Example: stack size 999,
            // width 8 and 4 rows give 31,968 coins.
            long capacity = coin ? (long)coin.m_itemData.m_shared.m_maxStackSize * inventory.GetWidth() * QuartermasterPlugin.TransferRows(inventory) : int.MaxValue;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_worldLevel < Game.m_worldLevel) continue;
                int total = MerchantCatalog.Payout(item, shop, item.m_stack);
                if (total == 0) continue;
                amount = total > capacity ? 1 : item.m_stack;
                payout = amount == item.m_stack ? total : MerchantCatalog.Payout(item, shop, amount);
                if (payout <= capacity) return item;
            }
            return null;
        }
        bool SellOneStack(StoreGui gui, Player player)
        {
            ItemDrop.ItemData item = FirstSale(player, gui.m_coinPrefab, out int amount, out int payout);
            // FirstSale treats a missing coin prefab as unlimited room, so the prefab is checked
            // here before anything is paid.
            if (item == null || !gui.m_coinPrefab) return false;
            if (!PaySale(gui, player, item, amount, payout, item.m_worldLevel, item.m_cheated, out _, shop == Shop.Goods)) return false;
            PlayVoice();
            return true;
        }
        /// <summary>
        /// Coins are added first, and the item is removed only when the whole payout lands, so a
        /// full bag leaves the goods in place. For a Goods sale of a whole stack, that stack is
        /// passed to TradeCoins.Receive as the item about to leave. sold reads like "3x" plus the
        /// item name token when more than one unit goes.
        /// </summary>
        static bool PaySale(StoreGui gui, Player player, ItemDrop.ItemData item, int amount, int payout, int worldLevel, bool cheated, out string sold, bool allowFreedSlot = false)
        {
            sold = amount == 1 ? item.m_shared.m_name : amount + "x" + item.m_shared.m_name;
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData doomed = allowFreedSlot && amount == item.m_stack ? item : null;
            // A return different from payout counts as failure: the player sees the full-inventory
            // message and nothing is removed.
            if (TradeCoins.Receive(inventory, payout, worldLevel, true, cheated, doomed) != payout) { player.Message(MessageHud.MessageType.Center, "$inventory_full"); return false; }
            if (amount == item.m_stack) inventory.GetAllItems().Remove(item); else item.m_stack -= amount;
            QuartermasterPlugin.NotifyInventoryChanged(inventory);
            gui.m_sellEffects.Create(gui.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_sold", sold, payout.ToString()),
                0, item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null);
            return true;
        }

        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        static class ValidateMerchantPurchase
        {
            static bool Prefix(StoreGui __instance, Trader ___m_trader, Trader.TradeItem ___m_selectedItem)
            {
                var merchant = For(___m_trader);
                // For dvergr traders a purchase goes ahead only outside Trophies shops, with the
                // store current, and with a selection still in the available list; other traders
                // pass through to vanilla.
                return !merchant || merchant.shop != Shop.Trophies && IsCurrentShop(__instance, ___m_trader, Player.m_localPlayer)
                    && ___m_selectedItem != null && ___m_trader.GetAvailableItems().Contains(___m_selectedItem);
            }
        }
        [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
        static class MerchantOffers
        {
            static bool Prefix(Trader __instance, ref List<Trader.TradeItem> __result)
            {
                DvergrMerchant merchant = For(__instance);
                // Goods uses the Trader's own m_items; other shops build stock for the local
                // player on each call.
                if (!merchant || merchant.shop == Shop.Goods) return true;
                __result = SpecialistStock.Available(merchant.shop, Player.m_localPlayer);
                return false;
            }
        }
        [HarmonyPatch(typeof(Trader), nameof(Trader.OnBought))]
        static class MerchantPurchaseVoice { static bool Prefix(Trader __instance) { var merchant = For(__instance); if (!merchant) return true; merchant.PlayVoice(); return false; } }
        [HarmonyPatch(typeof(StoreGui), "SelectItem")]
        static class EmptyMerchantSelection
        {
            /// <summary>
            /// For dvergr traders an index past the built list becomes -1, meaning no selection,
            /// before the vanilla lookup.
            /// </summary>
            static void Prefix(Trader ___m_trader, List<GameObject> ___m_itemList, ref int index)
            { if (For(___m_trader) && index >= ___m_itemList.Count) index = -1; }
        }
        /// <summary>
        /// Private StoreGui methods bound once as delegates through AccessTools.
        /// </summary>
        static readonly Action<StoreGui> FillList = AccessTools.MethodDelegate<Action<StoreGui>>(AccessTools.Method(typeof(StoreGui), "FillList"));
        static readonly Func<StoreGui, ItemDrop.ItemData> GetSellable = AccessTools.MethodDelegate<Func<StoreGui, ItemDrop.ItemData>>(AccessTools.Method(typeof(StoreGui), "GetSellableItem"));
        /// <summary>
        /// The tooltip currently rewritten and its vanilla topic and text, kept so
        /// RestoreSellTooltip can put them back.
        /// </summary>
        static UITooltip sellTooltip;
        static (string Topic, string Text) vanillaSellTooltip;
        [HarmonyPatch(typeof(StoreGui), "GetSellableItem")]
        static class MerchantSellableItem
        {
            static bool Prefix(StoreGui __instance, Trader ___m_trader, ref ItemDrop.ItemData __result)
            {
                DvergrMerchant merchant = For(___m_trader); if (!merchant) return true;
                // The sellable item is FirstSale's pick, so the button reflects the item SellItem
                // will sell.
                __result = merchant.FirstSale(Player.m_localPlayer, __instance.m_coinPrefab, out _, out _);
                return false;
            }
        }
        [HarmonyPatch(typeof(StoreGui), "SellItem")]
        static class MerchantSale
        {
            static bool Prefix(StoreGui __instance, Trader ___m_trader)
            {
                DvergrMerchant merchant = For(___m_trader); Player player = Player.m_localPlayer;
                if (merchant)
                {
                    // Vanilla selling never runs for dvergr traders; the list refreshes only after
                    // a sale succeeds.
                    if (IsCurrentShop(__instance, ___m_trader, player) && merchant.SellOneStack(__instance, player)) FillList(__instance);
                    return false;
                }
                // For other traders vanilla runs unless the store is current and its coin prefab
                // is the game's Coins item.
                if (!IsCurrentShop(__instance, ___m_trader, player) || !__instance.m_coinPrefab || __instance.m_coinPrefab.gameObject != ObjectDB.instance.GetItemPrefab("Coins")) return true;
                // That sale pays value times stack at the current world level, with the cheated
                // flag taken from the inventory's record for the item name. On success the
                // trader's sold hook runs, the list refreshes and the sale is logged.
                if (GetSellable(__instance) is { } item && PaySale(__instance, player, item, item.m_stack, item.m_shared.m_value * item.m_stack, Game.m_worldLevel, player.GetInventory().ItemCheated(item.m_shared.m_name), out string sold))
                { ___m_trader.OnSold(); FillList(__instance); Gogan.LogEvent("Game", "SoldItem", sold, 0); }
                return false;
            }
        }
        [HarmonyPatch(typeof(StoreGui), "UpdateSellButton")]
        static class MerchantSellTooltip
        {
            static void Postfix(StoreGui __instance, Trader ___m_trader)
            {
                var merchant = For(___m_trader); var tip = __instance.m_sellButton.GetComponent<UITooltip>();
                if (!merchant || !tip) { RestoreSellTooltip(); return; }
                // On meeting a new tooltip the previous one is restored first, so the text
                // captured is vanilla text rather than a merchant line.
                if (sellTooltip != tip) { RestoreSellTooltip(); sellTooltip = tip; vanillaSellTooltip = (tip.m_topic, tip.m_text); }
                ItemDrop.ItemData item = merchant.FirstSale(Player.m_localPlayer, __instance.m_coinPrefab, out int amount, out int payout);
                tip.m_topic = item == null ? vanillaSellTooltip.Topic : Localization.instance.Localize(item.m_shared.m_name);
                // Example: 20 units paying 60 show "Sell 20 for 60 Coins".
                tip.m_text = item == null ? "No items this merchant buys." : $"Sell {amount} for {payout} Coins";
            }
        }
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Hide))] static class ResetMerchantTooltip { static void Prefix() => RestoreSellTooltip(); }
        static void RestoreSellTooltip()
        {
            // A destroyed tooltip is skipped, and the reference is cleared either way.
            if (sellTooltip) { sellTooltip.m_topic = vanillaSellTooltip.Topic; sellTooltip.m_text = vanillaSellTooltip.Text; }
            sellTooltip = null;
        }
    }
}
