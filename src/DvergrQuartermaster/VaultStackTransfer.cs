/*
 * Checks and places item stacks in an inventory's transfer area, meaning the full width but only
 * the first QuartermasterPlugin.TransferRows rows. VaultStackTransfer holds stateless checks used
 * by both classes: slot bounds, whether two stacks are the same kind, free room at a slot, a
 * direct placement, and a plan for moving part or all of a stack to another slot.
 * VaultInventoryPlan spreads a deposit over several slots while leaving the inventory as it is. It
 * records extra counts for existing stacks and keeps new cloned stacks aside until Apply writes
 * both in. Revert subtracts exactly what Apply added.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergrQuartermaster;

internal enum VaultTransferOutcome : byte { Accepted, Returned, Retry }

internal static class VaultStackTransfer
{
    /// <summary>
    /// Result of PlanRearrangement: Move goes to an empty slot, Merge tops up a stack of the same
    /// kind, Swap exchanges a whole stack with a different one, and Reject changes nothing.
    /// </summary>
    internal enum Rearrangement { Reject, Swap, Merge, Move }

    /// <summary>
    /// Rows from TransferRows down count as outside, even when they lie inside the inventory grid.
    /// </summary>
    internal static bool ContainsTransferSlot(Inventory inventory, Vector2i slot) =>
        slot.x >= 0 && slot.x < inventory.GetWidth() && slot.y >= 0 && slot.y < QuartermasterPlugin.TransferRows(inventory);

    /// <summary>
    /// Only name, quality and world level are compared; any other item data may differ between
    /// stacks that merge.
    /// </summary>
    internal static bool SameStackData(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    internal static int CapacityAt(Inventory inventory, Vector2i slot, ItemDrop.ItemData item)
    {
        if (!ContainsTransferSlot(inventory, slot)) return 0;
        ItemDrop.ItemData occupant = inventory.GetItemAt(slot.x, slot.y);
        if (occupant == null) return item.m_shared.m_maxStackSize;
        // Example: a like stack holding 30 of a maximum 50 leaves room for 20; a different kind
        // gives 0, and Math.Max keeps an over-full stack from giving a negative room.
        return SameStackData(occupant, item) ? Math.Max(0, occupant.m_shared.m_maxStackSize - occupant.m_stack) : 0;
    }

    // created is the stack that now holds the items; oldQuantity is its count before (0 for a new stack).
    internal static bool TryPlace(Inventory inventory, Vector2i slot, ItemDrop.ItemData item,
        out ItemDrop.ItemData created, out int oldQuantity)
    {
        created = null;
        oldQuantity = 0;
        // The whole stack must fit: 25 items against room for 20 returns false and changes
        // nothing.
        if (item.m_stack < 1 || CapacityAt(inventory, slot, item) < item.m_stack) return false;
        ItemDrop.ItemData occupant = inventory.GetItemAt(slot.x, slot.y);
        if (occupant == null)
        {
            // The passed object itself becomes the new stack at the slot.
            item.m_gridPos = slot;
            inventory.GetAllItems().Add(item);
            created = item;
            return true;
        }
        oldQuantity = occupant.m_stack;
        // When merging, only the count is added; the passed item is not added to the list and its
        // own count is left unchanged.
        occupant.m_stack += item.m_stack;
        created = occupant;
        return true;
    }

    internal static Rearrangement PlanRearrangement(Inventory inventory, ItemDrop.ItemData source,
        Vector2i to, int amount, out int quantity)
    {
        quantity = 0;
        // Rejects a move onto the source's own slot, an amount outside 1 to the stack size, and a
        // target outside the transfer rows.
        if (source == null || amount < 1 || amount > source.m_stack || source.m_gridPos == to ||
            !ContainsTransferSlot(inventory, to)) return Rearrangement.Reject;
        ItemDrop.ItemData destination = inventory.GetItemAt(to.x, to.y);
        if (destination == null) { quantity = amount; return Rearrangement.Move; }
        if (!SameStackData(destination, source))
        {
            // Only a whole stack may swap with a different kind; moving part of a stack there is
            // rejected.
            if (amount != source.m_stack) return Rearrangement.Reject;
            quantity = amount;
            return Rearrangement.Swap;
        }
        // Example: moving 10 onto a like stack of 45 of 50 merges 5; a full destination gives 0
        // and is rejected.
        quantity = Math.Min(amount, destination.m_shared.m_maxStackSize - destination.m_stack);
        return quantity > 0 ? Rearrangement.Merge : Rearrangement.Reject;
    }
}

// Stages deposits into an inventory without changing it until Apply.
internal sealed class VaultInventoryPlan
{
    private readonly Inventory inventory;
    /// <summary>
    /// Counts promised to stacks already in the inventory, kept apart until Apply adds them.
    /// </summary>
    private readonly Dictionary<ItemDrop.ItemData, int> added = new();
    /// <summary>
    /// Clones placed on empty slots; they are not in the inventory until Apply.
    /// </summary>
    private readonly List<ItemDrop.ItemData> created = new();

    internal VaultInventoryPlan(Inventory inventory) => this.inventory = inventory;

    /// <summary>
    /// Example: maximum 50, holding 40, with 6 already staged, leaves 4.
    /// </summary>
    private int Room(ItemDrop.ItemData stack) =>
        stack.m_shared.m_maxStackSize - stack.m_stack - (added.TryGetValue(stack, out int n) ? n : 0);

    /// <summary>
    /// Checks the inventory first, then staged clones, so later staging sees stacks that earlier
    /// staging created.
    /// </summary>
    private ItemDrop.ItemData At(Vector2i slot) =>
        inventory.GetItemAt(slot.x, slot.y) ?? created.Find(item => item.m_gridPos == slot);

    /// <summary>
    /// Fills the preferred slot first, then like stacks in the transfer rows, then like staged
    /// clones, then empty slots row by row from left to right. It returns how many items found
    /// room, and the rest did not fit. Example: 120 items with a maximum of 50 into an empty area
    /// make clones of 50, 50 and 20.
    /// </summary>
    internal int Stage(ItemDrop.ItemData item, int count, Vector2i? preferred = null)
    {
        int remaining = count;
        if (preferred is Vector2i slot && VaultStackTransfer.ContainsTransferSlot(inventory, slot))
            remaining -= Put(slot, item, remaining);
        foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
            if (remaining > 0 && VaultStackTransfer.SameStackData(stack, item) &&
                stack.m_gridPos.y < QuartermasterPlugin.TransferRows(inventory))
                remaining -= Put(stack.m_gridPos, item, remaining);
        // Iterates over a snapshot, so the loop does not depend on the list staying unchanged
        // while Put runs.
        foreach (ItemDrop.ItemData stack in created.ToArray())
            if (remaining > 0 && VaultStackTransfer.SameStackData(stack, item)) remaining -= Put(stack.m_gridPos, item, remaining);
        int rows = QuartermasterPlugin.TransferRows(inventory);
        for (int y = 0; y < rows && remaining > 0; y++)
            for (int x = 0; x < inventory.GetWidth() && remaining > 0; x++)
                remaining -= Put(new Vector2i(x, y), item, remaining);
        return count - remaining;
    }

    private int Put(Vector2i slot, ItemDrop.ItemData item, int count)
    {
        ItemDrop.ItemData stack = At(slot);
        if (stack == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            // A new stack is capped at the maximum, and the remainder moves on to later slots.
            copy.m_stack = Math.Min(count, item.m_shared.m_maxStackSize);
            copy.m_gridPos = slot;
            created.Add(copy);
            return copy.m_stack;
        }
        if (!VaultStackTransfer.SameStackData(stack, item)) return 0;
        // Staged clones belong to the plan and are raised directly; real stacks are only noted in
        // added, so the inventory stays unchanged.
        if (created.Contains(stack))
        {
            int fit = Math.Min(count, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += fit;
            return fit;
        }
        int take = Math.Min(count, Math.Max(0, Room(stack)));
        if (take > 0) added[stack] = (added.TryGetValue(stack, out int n) ? n : 0) + take;
        return take;
    }

    internal void Apply()
    {
        // Each call adds the counts and the clones again, so Apply is meant to run once per plan.
        foreach (KeyValuePair<ItemDrop.ItemData, int> pair in added) pair.Key.m_stack += pair.Value;
        inventory.GetAllItems().AddRange(created);
    }

    internal void Revert()
    {
        // Assumes Apply has run; otherwise the counts of real stacks would drop below what they
        // held.
        foreach (KeyValuePair<ItemDrop.ItemData, int> pair in added) pair.Key.m_stack -= pair.Value;
        foreach (ItemDrop.ItemData item in created) inventory.GetAllItems().Remove(item);
    }
}
