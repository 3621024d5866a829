/*
 * Keeps a bank vault as inventory pages keyed by page number and serializes them, next to a
 * journal that maps owner names to a pair of ids. Pages are made lazily by GetPage, which sizes
 * each page from BankCapacity for the current tier and rebuilds it when the tier changes its
 * height. Read creates pages through the same method, so loaded pages take the saved tier's
 * height. Write stores only pages that hold items, so empty pages are absent after a reload until
 * GetPage makes them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DvergrQuartermaster;

/// <summary>
/// Two ids per owner; the journal keys them by owner string with ordinal comparison.
/// </summary>
internal readonly struct VaultOwnerSave
{
    /// <summary>
    /// Header value that Read requires first; any other value rejects the package.
    /// </summary>
    private const int Tag = 1146181173;
    internal readonly Guid Deposit;
    internal readonly Guid Withdrawal;
    internal VaultOwnerSave(Guid deposit, Guid withdrawal) { Deposit = deposit; Withdrawal = withdrawal; }

    internal static Dictionary<string, VaultOwnerSave> Read(ZPackage package)
    {
        Dictionary<string, VaultOwnerSave> saves = new(StringComparer.Ordinal);
        // A null package, or one already read to its end, gives an empty journal rather than an
        // error.
        if (package == null || package.GetPos() == package.Size()) return saves;
        if (package.ReadInt() != Tag) throw new InvalidDataException("Unknown vault owner journal.");
        int count = package.ReadInt();
        // Counts outside 0 to 100,000 are rejected before the loop starts.
        if (count < 0 || count > 100_000) throw new InvalidDataException("Invalid vault owner count.");
        for (int index = 0; index < count; ++index)
            saves.Add(package.ReadString(), new VaultOwnerSave(new Guid(package.ReadByteArray(16)), new Guid(package.ReadByteArray(16))));
        return saves;
    }

    internal static void Write(ZPackage package, Dictionary<string, VaultOwnerSave> saves)
    {
        package.Write(Tag);
        package.Write(saves.Count);
        foreach (KeyValuePair<string, VaultOwnerSave> pair in saves)
        {
            package.Write(pair.Key);
            // Each Guid is written as its 16 bytes, deposit first and then withdrawal, the order
            // Read takes them back in.
            foreach (byte value in pair.Value.Deposit.ToByteArray()) package.Write(value);
            foreach (byte value in pair.Value.Withdrawal.ToByteArray()) package.Write(value);
        }
    }
}

internal sealed class BankVaultPages
{
    private const int Tag = 1146181168;
    /// <summary>
    /// Page number to inventory; a page missing from the map counts as empty.
    /// </summary>
    private readonly Dictionary<int, Inventory> pages = new();

    internal IEnumerable<Inventory> Inventories => pages.Values;

    /// <summary>
    /// Returns the cached page if its height still matches the tier. Otherwise it builds a new
    /// inventory at the tier's height, moves the old page's item objects into it, stores it and
    /// passes it to observe. Example: a page cached at height 4 and asked for at a tier giving
    /// height 6 is rebuilt at height 6 with the same items.
    /// </summary>
    internal Inventory GetPage(int tier, int page, Action<Inventory> observe = null)
    {
        int height = BankCapacity.PageHeight(tier, page);
        if (pages.TryGetValue(page, out Inventory inventory) && inventory.GetHeight() == height) return inventory;
        // A tier upgrade makes the page taller: a new inventory takes over the old items.
        Inventory grown = new("$piece_chest", null, BankCapacity.Width, height);
        // The item objects are appended directly to the new list without being placed again, so
        // their grid positions carry over unchanged.
        if (inventory != null) grown.GetAllItems().AddRange(inventory.GetAllItems());
        pages[page] = grown;
        // observe runs only when a page is created, not when a cached page is returned.
        observe?.Invoke(grown);
        return grown;
    }

    /// <summary>
    /// True only when every page of the tier exists and holds width times height items. Any missing
    /// page means there is room. Stacks are counted, not how full each stack is.
    /// </summary>
    internal bool IsFull(int tier)
    {
        for (int page = 0; page < BankCapacity.PageCount(tier); page++)
            if (!pages.TryGetValue(page, out Inventory inventory) ||
                inventory.GetAllItems().Count < BankCapacity.Width * BankCapacity.PageHeight(tier, page)) return false;
        return true;
    }

    /// <summary>
    /// Steps from page plus step toward the highest stored page, or toward 0, and returns the first
    /// page holding an item that passes match. A zero step, no hit, or running past either end
    /// returns the starting page. Example: page 2 with step -1 checks 1, then 0.
    /// </summary>
    internal int FindMatchingPage(int page, int step, Func<ItemDrop.ItemData, bool> match)
    {
        int last = pages.Count == 0 ? -1 : pages.Keys.Max();
        for (int next = page + step; step != 0 && next >= 0 && next <= last; next += step)
            if (pages.TryGetValue(next, out Inventory inventory) && inventory.GetAllItems().Any(match)) return next;
        return page;
    }

    internal void Write(ZPackage package, int tier)
    {
        package.Write(Tag);
        package.Write(tier);
        // Pages with no items are skipped, so the written count can be lower than the tier's page
        // count.
        var used = pages.Where(pair => pair.Value.GetAllItems().Count > 0).ToList();
        package.Write(used.Count);
        foreach (KeyValuePair<int, Inventory> pair in used)
        {
            package.Write(pair.Key);
            WriteInventory(package, pair.Value);
        }
    }

    // A null package is an empty vault at tier 1.
    internal static BankVaultPages Read(ZPackage package, out int tier)
    {
        BankVaultPages bank = new();
        tier = 1;
        if (package == null) return bank;
        if (package.ReadInt() != Tag) throw new InvalidDataException("Unknown vault pages.");
        tier = package.ReadInt();
        int count = package.ReadInt();
        // The tier must be at least 1 and the stored page count must fit that tier's page range.
        if (tier < 1 || count < 0 || count > BankCapacity.PageCount(tier)) throw new InvalidDataException("Invalid vault pages.");
        for (int index = 0; index < count; ++index)
        {
            int page = package.ReadInt();
            // Page numbers must be in range and unique; GetPage stores each page once it is read,
            // so ContainsKey catches a repeat.
            if (page < 0 || page >= BankCapacity.PageCount(tier) || bank.pages.ContainsKey(page))
                throw new InvalidDataException("Invalid vault page.");
            // GetPage creates the page at the saved tier's height before its items are loaded into
            // it.
            ReadInventory(package, bank.GetPage(tier, page));
        }
        return bank;
    }

    /// <summary>
    /// Item serialization uses the game's own Inventory.Save and Load, so writing and reading stay
    /// paired.
    /// </summary>
    internal static void WriteInventory(ZPackage package, Inventory inventory) => inventory.Save(package);

    internal static void ReadInventory(ZPackage package, Inventory inventory) => inventory.Load(package);
}
