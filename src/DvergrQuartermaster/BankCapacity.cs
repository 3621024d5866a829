/*
 * Sizes a paged storage bank and carries two network payloads for it. BankCapacity turns a tier
 * count into pages, rows and slots: each tier adds 24 slots in rows of 8, and a page holds up to
 * 25 tiers. BankPageSearch is a direction plus a set of prefab name hashes. It is written and read
 * as raw ints with no count, so the reader relies on the bytes left in the package.
 * BankUpgradePayment packs an upgrade tier with coin entries, and on reading it accepts only
 * payments whose entries add up exactly to the cost it derives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergrQuartermaster;

internal static class BankCapacity
{
    internal const int Width = 8;
    internal const int SlotsPerTier = 24;
    internal const int TiersPerPage = 25;
    internal const int SlotsPerPage = TiersPerPage * SlotsPerTier;
    internal const int UpgradeCost = 250;

    /// <summary>
    /// Ceiling division of tiers by TiersPerPage: tier 26 gives (25 / 25) + 1 = 2 pages, and zero
    /// or negative tiers give no pages.
    /// </summary>
    internal static int PageCount(int tier) => tier <= 0 ? 0 : (tier - 1) / TiersPerPage + 1;
    /// <summary>
    /// Tiers on one page, where only the last page can be partial. With tier 26, page 0 holds 25
    /// and page 1 holds 26 - 25 = 1, while out-of-range pages give 0.
    /// </summary>
    internal static int PageTiers(int tier, int page)
        => page < 0 || page >= PageCount(tier) ? 0 : Math.Min(TiersPerPage, tier - page * TiersPerPage);
    /// <summary>
    /// Rows on a page: a full page is 25 * 24 / 8 = 75 rows, and each tier adds 3.
    /// </summary>
    internal static int PageHeight(int tier, int page) => PageTiers(tier, page) * SlotsPerTier / Width;
    /// <summary>
    /// Widened to long before multiplying so large tiers cannot overflow int.
    /// </summary>
    internal static long TotalSlots(int tier) => (long)tier * SlotsPerTier;
}

internal sealed class BankPageSearch
{
    internal const int MaxPrefabs = 16384;
    /// <summary>
    /// Room for MaxPrefabs four-byte hashes plus the four-byte direction.
    /// </summary>
    internal const int MaxBytes = 65536 + 4;

    internal readonly int Direction;
    private readonly HashSet<int> prefabs;
    private readonly Dictionary<GameObject, bool> evaluated = [];

    internal BankPageSearch(int direction, HashSet<int> prefabs)
    {
        Direction = direction;
        this.prefabs = prefabs;
    }

    internal bool Matches(ItemDrop.ItemData item)
    {
        GameObject prefab = item.m_dropPrefab;
        if (!prefab) return false;
        // Results are cached per prefab object, so each prefab's name is hashed and looked up only
        // once per search.
        if (!evaluated.TryGetValue(prefab, out bool value))
            evaluated.Add(prefab, value = prefabs.Contains(StringExtensionMethods.GetStableHashCode(prefab.name)));
        return value;
    }

    internal void Write(ZPackage package)
    {
        package.Write(Direction);
        foreach (int hash in prefabs) package.Write(hash);
    }

    internal static bool TryRead(ZPackage package, out BankPageSearch search)
    {
        search = null;
        // No trailing bytes means the request carried no search. This succeeds with a null search
        // rather than failing.
        int remaining = package.Size() - package.GetPos();
        if (remaining == 0) return true;
        // The data must hold at least a direction and one hash, no more than MaxBytes, and whole
        // ints only; duplicate hashes then collapse into the set.
        if (remaining < 8 || remaining > MaxBytes || remaining % 4 != 0) return false;
        int direction = package.ReadInt();
        if (direction is not (1 or -1)) return false;
        HashSet<int> hashes = [];
        while (package.GetPos() < package.Size()) hashes.Add(package.ReadInt());
        search = new BankPageSearch(direction, hashes);
        return true;
    }
}

// Upgrade payments carry the signed tier, followed by coin id and amount entries that must add up
// exactly to the amount due. A legacy payment holds the tier and a single coin id.
internal static class BankUpgradePayment
{
    /// <summary>
    /// A legacy payment is the four-byte tier followed by one coin id byte; an entry is one id byte
    /// and a four-byte amount.
    /// </summary>
    internal const int LegacySize = 5;
    private const int EntrySize = 5;

    internal static byte[] Write(int tier, Dictionary<byte, int> coins)
    {
        ZPackage package = new();
        package.Write(-tier);
        foreach (KeyValuePair<byte, int> coin in coins)
        {
            package.Write(coin.Key);
            package.Write(coin.Value);
        }
        return package.GetArray();
    }

    internal static bool TryRead(byte[] bytes, out int tier, out Dictionary<byte, int> coins)
    {
        tier = 0;
        coins = null;
        bool legacy = bytes.Length == LegacySize;
        int entryBytes = bytes.Length - sizeof(int);
        // Apart from legacy payments, the bytes after the tier must form one or more whole
        // entries, and no more than 256, one per possible byte id.
        if (!legacy && (entryBytes < EntrySize || entryBytes % EntrySize != 0 || entryBytes / EntrySize > byte.MaxValue + 1))
            return false;

        ZPackage package = new(bytes);
        int signedTier = package.ReadInt();
        // int.MinValue is rejected because Math.Abs throws on it, and a legacy tier may not be
        // negative.
        if (signedTier == int.MinValue || legacy && signedTier < 0) return false;
        tier = Math.Abs(signedTier);
        if (tier < 1 || tier == int.MaxValue) return false;
        // A negative tier owes UpgradeCost. A positive tier owes UpgradeCost per tier, capped at
        // 6250, which equals TiersPerPage times UpgradeCost. Tier 3 owes 750, and tier 30 owes
        // min(7500, 6250) = 6250.
        int remaining = signedTier < 0 ? BankCapacity.UpgradeCost : (int)Math.Min((long)BankCapacity.UpgradeCost * tier, 6250L);
        if (legacy)
        {
            // A legacy payment assigns the whole amount due to its one coin id.
            coins = new Dictionary<byte, int>(1) { [package.ReadByte()] = remaining };
            return true;
        }

        Dictionary<byte, int> requested = [];
        while (package.GetPos() < package.Size())
        {
            byte id = package.ReadByte();
            int amount = package.ReadInt();
            // Each amount must be positive, must fit in what is still owed and must use an id not
            // seen before. For example, 750 owed may be paid as 500 then 250, but not as 500 then
            // 500.
            if (amount <= 0 || amount > remaining || !requested.TryAdd(id, amount))
                return false;
            remaining -= amount;
        }
        // Underpaying is rejected too, so the entries must add up to exactly the amount due.
        if (remaining != 0) return false;
        coins = requested;
        return true;
    }
}
