/*
 * Gates a hammer-built piece behind a global key and a coin cost, records the coins actually spent
 * per world level on the piece's ZDO, and builds refund records from them. During one
 * Player.UpdatePlacement call, the TryPlacePiece prefix checks the key and the coins and stores
 * the recipe. The SetCreator postfix then gives the new ZDO an identity and marks it as the placed
 * piece. Around ConsumeResources, a snapshot of coins and stacks yields the per-level spend, which
 * goes to WorkshopExchange.BeginPlace; a refused payment restores the inventory and destroys the
 * piece. The static builder, recipe and placed fields last only for that UpdatePlacement call.
 * DvergrContent clones and registers the prefabs and adds hammer pieces once both the scene and an
 * ObjectDB holding the Hammer exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Solrenia.FieldArtillery;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster;

/// <summary>
/// Marker component on a buildable prefab; the instance fields hold only the boss gate, and the
/// payment bookkeeping is static and keyed on ZDOs.
/// </summary>
internal sealed class DvergrBuildInvestment : MonoBehaviour
{
    internal static readonly int IdentityHash =
        StringExtensionMethods.GetStableHashCode(Identity);
    /// <summary>
    /// A record holding only the format byte 1, which Read parses as an empty dictionary: its
    /// length is 1, so (1 - 1) % 5 == 0, and the loop reads no entries.
    /// </summary>
    internal static readonly byte[] NoPayment = [1];
    private const string Placement = "solrenia.dvergr.placementCoins";
    private const string PlacementPending = "solrenia.dvergr.placementPending";
    private const string Upgrades = "solrenia.dvergr.upgradeCoins";
    private const string Refunded = "solrenia.dvergr.coinsRefunded";
    private const string Identity = "solrenia.dvergr.workshopIdentity";

    /// <summary>
    /// Set only while the local player runs UpdatePlacement, so the other patches ignore placements
    /// outside that call.
    /// </summary>
    private static Player? builder;
    /// <summary>
    /// Stored by reference; RecordBuildCoins acts only when ConsumeResources receives this same
    /// array.
    /// </summary>
    private static Piece.Requirement[]? recipe;
    private static ZDO? placed;

    [SerializeField] private string? requiredBoss;
    [SerializeField] private string? lockMessage;

    internal void RequireBoss(GlobalKeys boss,
        string message = "Defeat Bonemass before hiring the Dvergr Stonecutter.")
    {
        // Stored as the key's name, so BossDefeated looks the key up by that string.
        requiredBoss = boss.ToString();
        lockMessage = message;
    }

    /// <summary>
    /// True when no boss is set; otherwise false until ZoneSystem exists and the key is set.
    /// </summary>
    internal bool BossDefeated =>
        string.IsNullOrEmpty(requiredBoss) ||
        ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(requiredBoss!);

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
        typeof(Piece), typeof(Player.RequirementMode))]
    private static class RequireBackpackCoins
    {
        /// <summary>
        /// Runs before ordinary VeryHigh prefixes. A false return skips the original and reports
        /// the piece as unbuildable; a true return still leaves the piece's normal requirements to
        /// the original.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh + 1)]
        private static bool Prefix(Player __instance, Piece piece, Player.RequirementMode mode,
            ref bool __result)
        {
            if (__instance != Player.m_localPlayer || mode != Player.RequirementMode.CanBuild ||
                !piece || !piece.TryGetComponent(out DvergrBuildInvestment? requirement))
                return true;
            if (requirement.BossDefeated &&
                (!RequiresPayment(__instance, piece) || HasPlacementCoins(__instance, piece)))
                return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    private static class TrackHammerPlacement
    {
        private static void Prefix(Player __instance)
        {
            // Clears state left by the previous frame, so a stale recipe or ZDO can't attach to
            // this placement.
            builder = __instance == Player.m_localPlayer ? __instance : null;
            recipe = null;
            placed = null;
        }

        /// <summary>
        /// A finalizer runs even when UpdatePlacement throws, so the shared state never outlives
        /// the call.
        /// </summary>
        private static void Finalizer()
        {
            builder = null;
            recipe = null;
            placed = null;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    private static class WatchDvergrBuild
    {
        [HarmonyPriority(Priority.VeryHigh + 1)]
        private static bool Prefix(Player __instance, Piece piece)
        {
            if (__instance != builder || !piece ||
                !piece.TryGetComponent(out DvergrBuildInvestment? requirement))
                return true;
            if (!requirement.BossDefeated)
            {
                __instance.Message(MessageHud.MessageType.Center, requirement.lockMessage!);
                return false;
            }

            if (!RequiresPayment(__instance, piece)) return true;
            if (!HasPlacementCoins(__instance, piece))
            {
                // Uses the first requirement as the coin cost, as HasPlacementCoins does, so a
                // paying piece needs at least one requirement.
                __instance.Message(MessageHud.MessageType.Center,
                    $"Carry {piece.m_resources[0].m_amount} Coins in your backpack to build this.");
                return false;
            }

            // A refusal here blocks the build without a message from this patch.
            if (!WorkshopExchange.CanPlace(__instance)) return false;
            recipe = piece.m_resources;
            return true;
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    private static class RememberBuiltPiece
    {
        private static void Postfix(Piece __instance)
        {
            // Only the owning peer, and only for pieces placed by a player, writes the records.
            if (!__instance.TryGetComponent(out DvergrBuildInvestment? _) ||
                !__instance.TryGetComponent(out ZNetView? view) || !view.IsOwner() ||
                !__instance.IsPlacedByPlayer()) return;
            var zdo = view.GetZDO();
            // An existing placement record means this ZDO was already set up, so its identity
            // isn't replaced.
            if (zdo.GetByteArray(Placement) != null) return;
            SetSiteId(zdo, Guid.NewGuid());
            // NoPayment records a free build as paying nothing; Refund treats a missing record
            // differently and charges the recipe cost.
            zdo.Set(Placement, NoPayment);
            // Marks the ZDO for payment recording only when TryPlacePiece accepted a paid build in
            // this same call.
            if (recipe != null) placed = zdo;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    private static class RecordBuildCoins
    {
        private static void Prefix(Player __instance, Piece.Requirement[] requirements,
            out (Dictionary<byte, int> Coins, (ItemDrop.ItemData Item, int Stack)[] Items) __state)
        {
            // The default state (null Coins) makes the postfix do nothing when this isn't the
            // tracked build, the ZDO's cheated value is 2, or a different requirement array is
            // being consumed.
            __state = __instance != builder || placed == null ||
                      placed.GetInt(ZDOVars.s_cheated) == 2 || requirements != recipe
                ? default
                : (CountCoins(__instance),
                    __instance.GetInventory().GetAllItems().Select(item => (item, item.m_stack))
                        .ToArray());
        }

        private static void Postfix(Player __instance,
            (Dictionary<byte, int> Coins, (ItemDrop.ItemData Item, int Stack)[] Items) __state)
        {
            if (__state.Coins == null || placed == null || !placed.IsOwner()) return;
            var after = CountCoins(__instance);
            // A level that keeps fewer coins records the difference, and a level that vanished
            // keeps its full snapshot amount.
            // Example: snapshot {2:300, 3:50} and after {2:100} give {2:200, 3:50}.
            foreach (var (level, remaining) in after)
            {
                if (!__state.Coins.TryGetValue(level, out var coins)) continue;
                if (remaining < coins) __state.Coins[level] = coins - remaining;
                else __state.Coins.Remove(level);
            }

            // Nothing was spent, so the placement record stays NoPayment.
            if (__state.Coins.Count == 0) return;

            var site = placed;
            // Pending is set before BeginPlace, so AllowInteraction blocks use until SetPlacement
            // clears it.
            site.Set(PlacementPending, true);
            if (WorkshopExchange.BeginPlace(__instance, site, Write(__state.Coins))) return;
            // Undoes consumption by refilling the list from GetAllItems with the snapshot items at
            // their earlier stack sizes. This restores both removed items and reduced stacks.
            var inventory = __instance.GetInventory();
            var tracked = inventory.GetAllItems();
            tracked.Clear();
            foreach (var (item, stack) in __state.Items)
            {
                item.m_stack = stack;
                tracked.Add(item);
            }

            // The unpaid piece is destroyed so it doesn't stay in the world.
            var rejected = ZNetScene.instance.FindInstance(site.m_uid);
            if (rejected) ZNetScene.instance.Destroy(rejected);
            QuartermasterPlugin.NotifyInventoryChanged(inventory);
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Remove))]
    private static class DismantleDvergr
    {
        private static bool Prefix(WearNTear __instance, bool blockDrop)
        {
            // Removal with blockDrop keeps the original behavior; any other removal skips the
            // original entirely.
            if (blockDrop || !__instance.TryGetComponent(out DvergrBuildInvestment? _)) return true;
            // With no local player or valid view, nothing is removed at all.
            if (Player.m_localPlayer &&
                __instance.TryGetComponent(out ZNetView? view) && view.IsValid())
                WorkshopExchange.BeginRemove(Player.m_localPlayer, view);
            return false;
        }
    }

    internal static bool IsRefunded(ZDO zdo) => zdo.GetBool(Refunded);

    internal static void SetRefunded(ZDO zdo) => zdo.Set(Refunded, true);

    internal static bool IsPlacementPending(ZDO zdo) => zdo.GetBool(PlacementPending);

    internal static Guid SiteId(ZDO zdo)
    {
        var saved = zdo.GetString(Identity);
        // Accepts a saved id only in "N" form (32 hex digits) and non-empty.
        if (Guid.TryParseExact(saved, "N", out var id) && id != Guid.Empty) return id;

        // Fallback id derived from prefab, position, creator and creator index (default -1), so
        // every peer reading the same ZDO gets the same Guid: the first 16 bytes of the SHA-256
        // digest.
        ZPackage package = new();
        package.Write(zdo.GetPrefab());
        package.Write(zdo.GetPosition());
        package.Write(zdo.GetLong(ZDOVars.s_creator));
        package.Write(zdo.GetInt(ZDOVars.s_creatorIndex, -1));
        using var hash = SHA256.Create();
        return new Guid(hash.ComputeHash(package.GetArray()).AsSpan(0, 16));
    }

    internal static void SetSiteId(ZDO zdo, Guid id) => zdo.Set(Identity, id.ToString("N"));

    internal static bool AllowInteraction(GameObject actor, Player player)
    {
        // Falls back to the NomadLongship view for actors without their own ZNetView.
        var view = actor.GetComponent<ZNetView>() ??
                   actor.GetComponentInParent<NomadLongship>()?.View;
        // Interaction is allowed unless a valid ZDO is still pending payment.
        if (!view || !view.IsValid() || !IsPlacementPending(view.GetZDO())) return true;
        player.Message(MessageHud.MessageType.Center,
            "This Dvergr is waiting for its placement payment.");
        return false;
    }

    internal static bool SamePlacement(ZDO zdo, byte[] bytes)
    {
        // Always false while pending; a missing record compares as NoPayment.
        return !IsPlacementPending(zdo) &&
               (zdo.GetByteArray(Placement) ?? NoPayment).AsSpan().SequenceEqual(bytes);
    }

    internal static void SetPlacement(ZDO zdo, byte[] bytes)
    {
        zdo.Set(Placement, bytes);
        // Writing the placement record is what completes a pending placement.
        zdo.Set(PlacementPending, false);
    }

    internal static byte[] GetUpgrades(ZDO zdo) =>
        zdo.GetByteArray(Upgrades) ?? NoPayment;

    internal static bool SameUpgrades(ZDO zdo, byte[] bytes) =>
        GetUpgrades(zdo).AsSpan().SequenceEqual(bytes);

    internal static void SetUpgrades(ZDO zdo, byte[] bytes) => zdo.Set(Upgrades, bytes);

    /// <summary>
    /// Total coins across all levels divided by 250, truncated: 600 coins give 2.
    /// </summary>
    internal static int UpgradeCount(ZDO zdo) => Read(GetUpgrades(zdo)).Values.Sum() / 250;

    /// <summary>
    /// Format: byte 1, then five bytes per entry (level byte, int amount); {2:200} becomes 6 bytes.
    /// </summary>
    internal static byte[] Write(Dictionary<byte, int> coins)
    {
        if (coins.Count == 0) return NoPayment;
        var package = new ZPackage();
        package.Write((byte)1);
        foreach (var (level, amount) in coins)
        {
            package.Write(level);
            package.Write(amount);
        }

        return package.GetArray();
    }

    internal static Dictionary<byte, int> Read(byte[]? record)
    {
        var coins = new Dictionary<byte, int>();
        // A wrong format byte or a length not equal to 1 + 5n yields an empty result.
        if (record == null || record.Length < 1 || record[0] != 1 || (record.Length - 1) % 5 != 0)
            return coins;

        var package = new ZPackage(record);
        package.ReadByte();
        var total = 0;
        while (package.GetPos() < package.Size())
        {
            byte level = package.ReadByte();
            var amount = package.ReadInt();
            // A non-positive amount, a repeated level, or a running total above 100000 discards
            // the whole record. Subtracting from the cap keeps total from overflowing.
            if (amount <= 0 || amount > 100000 - total || !coins.TryAdd(level, amount))
                return new Dictionary<byte, int>();
            total += amount;
        }

        return coins;
    }

    internal static void Merge(Dictionary<byte, int> destination,
        Dictionary<byte, int> coins)
    {
        // Amounts for the same level add up; new levels are inserted.
        foreach (var (level, amount) in coins)
            destination[level] = destination.GetValueOrDefault(level) + amount;
    }

    internal static byte[] Refund(ZDO zdo, Piece piece, byte[] upgrades,
        byte[] recordedPlacement)
    {
        // A non-empty caller record wins over the ZDO's own.
        var placement = recordedPlacement.Length > 0
            ? recordedPlacement
            : zdo.GetByteArray(Placement);
        var coins = Read(placement);
        // With no record at all on a player-built, non-cheated piece whose recipe has exactly one
        // positive cost, the full cost counts as paid at the current world level. Example: cost
        // 500 at level 3 plus upgrades {3:250} gives {3:750}.
        if (placement == null &&
            zdo.GetLong(ZDOVars.s_creator) != 0 &&
            zdo.GetInt(ZDOVars.s_cheated) != 2 &&
            piece.m_resources is [{ m_amount: > 0 } cost])
            coins[(byte)Game.m_worldLevel] = cost.m_amount;
        Merge(coins, Read(upgrades));
        return Write(coins);
    }

    /// <summary>
    /// Counts only non-cheated items whose drop prefab is named Coins and whose world level fits in
    /// a byte, summed per level.
    /// </summary>
    private static Dictionary<byte, int> CountCoins(Player player) =>
        player.GetInventory().GetAllItems()
            .Where(item => item.m_dropPrefab && item.m_dropPrefab.name == "Coins" &&
                           !item.m_cheated &&
                           item.m_worldLevel is >= 0 and <= byte.MaxValue)
            .GroupBy(item => (byte)item.m_worldLevel)
            .ToDictionary(level => level.Key, level => level.Sum(item => item.m_stack));

    /// <summary>
    /// Payment is waived when placement cost is disabled or the piece's free-build global key is
    /// set.
    /// </summary>
    private static bool RequiresPayment(Player player, Piece piece) =>
        !player.PlacementCostDisabled &&
        !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());

    /// <summary>
    /// Only coins at or above the current world level count, summed as long to avoid overflow.
    /// Example: level 2 and {1:400, 2:100, 3:300} give 400 against the cost.
    /// </summary>
    private static bool HasPlacementCoins(Player player, Piece piece) =>
        CountCoins(player)
            .Where(stack => stack.Key >= Game.m_worldLevel)
            .Sum(stack => (long)stack.Value) >= piece.m_resources[0].m_amount;

    internal static bool HasStoredItems(ZDO zdo)
    {
        if (zdo.GetPrefab() != StringExtensionMethods
                .GetStableHashCode("Solrenia_DvergrCampCache")) return false;
        var data = zdo.GetByteArray(ZDOVars.s_items);
        if (data == null) return false;
        // Data shorter than six bytes is treated as holding items.
        if (data.Length < 6) return true;
        var package = new ZPackage(data);
        // Reads a leading int; below 108 the count is a second int (data shorter than 8 bytes
        // counts as non-empty), otherwise it is a ushort.
        return package.ReadInt() < 108
            ? data.Length < 8 || package.ReadInt() != 0
            : package.ReadUShort() != 0;
    }
}

internal static partial class DvergrContent
{
    internal static void AddHammerPiece(GameObject prefab)
    {
        // Only pieces carrying DvergrBuildInvestment get the payment note; every piece passed here
        // is registered and added to the hammer.
        if (prefab.TryGetComponent(out DvergrBuildInvestment? _) &&
            prefab.TryGetComponent(out Piece piece))
            piece.m_description += "\nPay with Coins carried in your backpack.";
        AddPrefab(prefab);
        HammerPieces.Add(prefab);
    }
}
