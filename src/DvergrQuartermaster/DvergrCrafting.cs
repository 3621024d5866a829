/*
 * Turns a crafting-station prefab into a coin-paid Dvergr crafter and routes the vanilla station's
 * hover text, interaction, item use and level count through it with Harmony patches. Attach
 * configures the prefab, and RegisterLegacyUpgrades clones each hammer extension of a given
 * station into a coin-priced upgrade piece. Using coins from the hotbar on the station calls
 * Quote, which asks for confirmation and hands the purchase to WorkshopExchange. The extension
 * count becomes the vanilla count plus a bonus from the ship or from upgrades recorded on the ZDO,
 * capped at maximumLevel minus one, while IsolateLegacyUpgrades stops each kind of upgrade from
 * counting for the other kind of station.
 */
using HarmonyLib;
using Solrenia.FieldArtillery;
using UnityEngine;

namespace DvergrQuartermaster;

internal sealed class DvergrCrafting : MonoBehaviour
{
    private const int Price = 250;
    /// <summary>
    /// Serialized so the value written onto the prefab in Attach carries over to spawned instances.
    /// </summary>
    [SerializeField] private int maximumLevel;
    private CraftingStation station;
    private ZNetView view;
    private Animator animator;
    /// <summary>
    /// Set when the station sits under a NomadLongship; its level then comes from WorkshopBonus and
    /// coin upgrades are refused.
    /// </summary>
    private NomadLongship ship;
    internal int MaximumLevel => maximumLevel;
    /// <summary>
    /// Unscaled time before which PlayVoice stays silent.
    /// </summary>
    private float nextVoice;

    internal static void Attach(GameObject prefab, int maximumLevel)
    {
        DvergrCrafting crafting = prefab.AddComponent<DvergrCrafting>();
        crafting.maximumLevel = maximumLevel;
        CraftingStation station = prefab.GetComponent<CraftingStation>();
        station.m_craftRequireRoof = false;
        station.m_craftRequireFire = false;
        station.m_inUseObject = null;
        station.m_haveFireObject = null;
        station.m_connectionPoint = prefab.transform;
        station.m_hoverOffset = 1f;
        station.m_useDistance = 3f;
    }

    internal static int RegisterLegacyUpgrades(CraftingStation station, string crafter)
    {
        GameObject hammer = DvergrContent.Find("Hammer");
        GameObject coins = DvergrContent.Find("Coins");
        PieceTable table = hammer ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        if (!table || !coins) return 0;
        int registered = 0;
        foreach (GameObject original in table.m_pieces)
        {
            // Only hammer pieces whose StationExtension targets a station with the same m_name as
            // the given station are cloned; all others are skipped.
            if (!original || !original.TryGetComponent(out StationExtension extension) ||
                !extension.m_craftingStation || extension.m_craftingStation.m_name != station.m_name) continue;
            GameObject clone = DvergrContent.Clone("Solrenia_DvergrUpgrade_" + original.name, original);
            Piece piece = clone.GetComponent<Piece>();
            piece.m_name = "Dvergr " + piece.m_name;
            piece.m_description = "Adds one crafting level to a nearby " + crafter + ".";
            // The whole cost is Price coins, and m_recover false keeps piece removal from handing
            // them back.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = coins.GetComponent<ItemDrop>(), m_amount = Price, m_recover = false } };
            piece.m_craftingStation = null;
            piece.m_onlyInBiome = Heightmap.Biome.None;
            clone.GetComponent<StationExtension>().m_maxStationDistance = 5f;
            clone.AddComponent<DvergrStationUpgrade>();
            clone.AddComponent<DvergrBuildInvestment>();
            DvergrContent.AddPrefab(clone);
            registered++;
        }
        // Returns 0 when the hammer table or coins cannot be found.
        return registered;
    }

    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverName))]
    private static class CrafterHoverName
    {
        private static void Postfix(CraftingStation __instance, ref string __result)
        {
            if (__instance.TryGetComponent(out DvergrCrafting _))
                __result = __instance.TryGetComponent(out Piece piece) ? piece.m_name : __instance.name;
        }
    }

    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
    private static class CrafterHoverText
    {
        private static void Postfix(CraftingStation __instance, ref string __result)
        {
            Player player = Player.m_localPlayer;
            if (!player || !__instance.TryGetComponent(out DvergrCrafting crafting) || !__instance.InUseDistance(player)) return;
            int level = __instance.GetLevel(true);
            __result = Localization.instance.Localize(__instance.GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
            // A shipboard crafter shows its level; one on land advertises the price only while it
            // is still below maximumLevel.
            if (crafting.ship) __result += "\nExpedition workshop · Level " + level;
            else if (level < crafting.maximumLevel) __result += "\nOffer " + Price + " Coins from your hotbar";
        }
    }

    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
    private static class CrafterVoice
    {
        private static bool Prefix(CraftingStation __instance, Humanoid user, bool repeat)
        {
            // Returning false blocks the vanilla interaction when AllowInteraction refuses;
            // held-key repeats, non-players and vanilla stations pass straight through.
            return repeat || user is not Player player || !__instance.TryGetComponent(out DvergrCrafting _) ||
                DvergrBuildInvestment.AllowInteraction(__instance.gameObject, player);
        }

        private static void Postfix(CraftingStation __instance, Humanoid user, bool repeat)
        {
            // The voice plays only when this press actually opened this station for the local
            // player.
            if (!repeat && user is Player player && player == Player.m_localPlayer &&
                player.GetCurrentCraftingStation() == __instance && __instance.TryGetComponent(out DvergrCrafting crafting))
                crafting.PlayVoice();
        }
    }

    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.UseItem))]
    private static class PayCrafter
    {
        private static bool Prefix(CraftingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Anything other than coins used by the local player on a Dvergr crafter falls through
            // to vanilla UseItem.
            if (!__instance.TryGetComponent(out DvergrCrafting crafting) || user is not Player player ||
                player != Player.m_localPlayer || item == null || item.m_shared.m_name != "$item_coins") return true;
            crafting.Quote(player);
            // Reports the item as used and skips vanilla handling, so the coins are not consumed
            // here; payment happens after the popup is confirmed.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetExtentionCount))]
    private static class CraftingLevel
    {
        private static void Postfix(CraftingStation __instance, ref int __result)
        {
            if (!__instance.TryGetComponent(out DvergrCrafting crafting)) return;
            int bonus = crafting.ship ? NomadLongship.WorkshopBonus(crafting.maximumLevel)
                : crafting.view && crafting.view.IsValid()
                    ? DvergrBuildInvestment.UpgradeCount(crafting.view.GetZDO())
                    : 0;
            // Example: vanilla count 1 plus bonus 3 with maximumLevel 4 gives Min(4, 3) = 3.
            __result = Mathf.Min(__result + bonus, crafting.maximumLevel - 1);
        }
    }

    [HarmonyPatch(typeof(StationExtension), nameof(StationExtension.FindExtensions))]
    private static class IsolateLegacyUpgrades
    {
        private static void Postfix(CraftingStation station, System.Collections.Generic.List<StationExtension> extensions)
        {
            bool dvergr = station.TryGetComponent(out DvergrCrafting _);
            // An extension survives only if it carries DvergrStationUpgrade exactly when the
            // station is a Dvergr crafter.
            extensions.RemoveAll(extension => extension.TryGetComponent(out DvergrStationUpgrade _) != dvergr);
        }
    }

    private void Start()
    {
        animator = GetComponentInChildren<Animator>(true);
        DvergrPresentation.Stand(animator);
        station = GetComponent<CraftingStation>();
        view = GetComponent<ZNetView>();
        // GetComponentInParent also checks this object itself.
        ship = GetComponentInParent<NomadLongship>();
    }

    private void LateUpdate()
    {
        if (Player.m_localPlayer) DvergrPresentation.MaintainIdlePose(animator);
    }

    private bool CanUpgrade(Player player)
    {
        // Upgrades need a living, non-teleporting local player outside cutscenes, within use
        // distance, a valid network view and ward access at the station.
        return player && player == Player.m_localPlayer && !player.IsDead() && !player.IsTeleporting() &&
               !player.InCutscene() && view && view.IsValid() && station.InUseDistance(player) &&
               PrivateArea.CheckAccess(transform.position, 0f, true, false);
    }

    private void Quote(Player player)
    {
        if (ship)
        {
            Tell(player, "Shipboard crafting levels follow your world’s boss progression.");
            return;
        }

        if (!CanUpgrade(player) || !DvergrBuildInvestment.AllowInteraction(gameObject, player)) return;
        int level = station.GetLevel(true);
        if (level >= maximumLevel)
        {
            Tell(player, "This Dvergr is fully upgraded.");
            return;
        }
        string stationName = station.GetHoverName();
        // Shared by both buttons so a repeated click pops the popup only once.
        bool answered = false;
        UnifiedPopup.Push(new YesNoPopup(
            "Upgrade " + stationName,
            $"Raise the crafting level to {level + 1} for {Price} Coins?",
            () =>
            {
                if (answered) return;
                answered = true;
                UnifiedPopup.Pop();
                // Re-checked on confirm: the component may have been destroyed, the player may
                // have moved, or the level may have changed since the quote, which would otherwise
                // buy an upgrade against a stale level.
                if (this && CanUpgrade(player) && station.GetLevel(true) == level) WorkshopExchange.BeginUpgrade(player, view);
            },
            () =>
            {
                if (answered) return;
                answered = true;
                UnifiedPopup.Pop();
            }, true));
    }

    internal void PlayVoice()
    {
        if (Time.unscaledTime < nextVoice) return;
        // Limits the voice to once every 8 seconds.
        nextVoice = Time.unscaledTime + 8f;
        DvergrPresentation.PlayNativeVoice(transform);
    }

    private static void Tell(Player player, string message)
    {
        player.Message(MessageHud.MessageType.Center, message);
    }
}

/// <summary>
/// Marker component; IsolateLegacyUpgrades tells Dvergr upgrade pieces apart from vanilla
/// extensions by its presence.
/// </summary>
internal sealed class DvergrStationUpgrade : MonoBehaviour
{
}
