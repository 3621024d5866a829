/*
 * Takes over the game's inventory transfers (move a stack, drop into a grid slot, take all, place
 * stacks) whenever either side is the open hosted vault. Harmony prefixes return false to skip the
 * original methods. In their place, `MoveBatch` or `MoveToSlot` does the move: it stages
 * placements, applies them to the target, then subtracts from the source and notifies both
 * inventories. For transfers not involving the vault, moving items out of the local player's bag
 * continues only if `SettleHostedVaultBeforeExport` returns true.
 */
using System.Linq;
using HarmonyLib;
using static DvergrQuartermaster.QuartermasterPlugin;

namespace DvergrQuartermaster;

internal static class HostedVaultMoves
{
  /// <summary>
  /// True only when both inventories exist and at least one of them is the open hosted vault.
  /// </summary>
  private static bool IsVaultTransfer(Inventory? from, Inventory? to) =>
      from is not null && to is not null &&
      (IsOpenHostedVaultInventory(from) || IsOpenHostedVaultInventory(to));
  /// <summary>
  /// Rejects equipped items, quest items, empty stacks and items without a drop prefab.
  /// </summary>
  private static bool CanMove(ItemDrop.ItemData? item) =>
      item is not null && item.m_dropPrefab && item.m_stack > 0 && !item.m_equipped && !item.m_shared.m_questItem;
  private static bool IsLocalBag(Inventory? inventory) =>
      Player.m_localPlayer && inventory == Player.m_localPlayer.GetInventory();
  /// <summary>
  /// Because of short-circuiting, settlement is only triggered when a different inventory takes
  /// from the local bag.
  /// </summary>
  private static bool CanMoveOutOfBag(Inventory? from, Inventory? to) =>
      from == to || !IsLocalBag(from) || SettleHostedVaultBeforeExport();
  /// <summary>
  /// Places items into a plan on the target first and only then removes from the source. Each
  /// source stack loses exactly the amount the plan accepted, so partial fits leave the remainder
  /// behind. Returns the total item count moved. When that is 0, nothing is applied and no
  /// inventory is notified.
  /// </summary>
  internal static int MoveBatch(Inventory from, Inventory to, bool matchingOnly = false,
      bool preferSourceSlots = false, ItemDrop.ItemData? selected = null)
  {
    if (from == to) return 0;
    // With `matchingOnly`, only items whose drop prefab already appears somewhere in the target
    // are moved.
    var targetPrefabs = matchingOnly
        ? to.GetAllItems().Select(item => item.m_dropPrefab).ToHashSet()
        : null;
    // A selected item is moved alone, and it skips the row limit checked below.
    var items = selected is null
        ? from.GetAllItems().ToArray()
        : [selected];
    var transferRows = TransferRows(from);
    var plan = new VaultInventoryPlan(to);
    var staged = new System.Collections.Generic.List<(ItemDrop.ItemData Source, int Count)>();
    var moved = 0;
    foreach (var item in items)
    {
      if (!CanMove(item) || (selected is null && item.m_gridPos.y >= transferRows) ||
          (targetPrefabs is not null && !targetPrefabs.Contains(item.m_dropPrefab)) ||
          !from.ContainsItem(item)) continue;
      // `Stage` returns how many items from the stack were accepted, which may be fewer than the
      // stack. With `preferSourceSlots`, the item's current grid position is passed as its
      // preferred slot.
      var count = plan.Stage(item, item.m_stack, preferSourceSlots ? item.m_gridPos : null);
      if (count == 0) continue;
      staged.Add((item, count));
      moved += count;
    }
    if (moved == 0) return 0;
    plan.Apply();
    foreach (var (source, count) in staged)
      RemoveQuantity(from, source, count);
    Changed(from, to);
    return moved;
  }

  internal static bool MoveToSlot(Inventory from, Inventory to, ItemDrop.ItemData? item,
      int amount, Vector2i target)
  {
    // `amount` must lie between 1 and the item's stack size, and the target must be a transfer
    // slot.
    if (!CanMove(item) || !from.ContainsItem(item) || amount is < 1 || amount > item.m_stack ||
        !VaultStackTransfer.ContainsTransferSlot(to, target)) return false;
    var occupant = to.GetItemAt(target.x, target.y);
    // Dropping an item onto its own slot counts as success and changes nothing.
    if (occupant == item) return true;
    // An occupant with different stack data can only be swapped, and only when the whole stack is
    // dropped and the occupant itself may move. Across inventories, the two items exchange list
    // membership first, then their grid positions.
    if (occupant != null && !VaultStackTransfer.SameStackData(occupant, item))
    {
      if (amount != item.m_stack || !CanMove(occupant)) return false;
      if (from != to)
      {
        from.GetAllItems().Remove(item);
        to.GetAllItems().Remove(occupant);
        from.GetAllItems().Add(occupant);
        to.GetAllItems().Add(item);
      }
      occupant.m_gridPos = item.m_gridPos;
      item.m_gridPos = target;
      Changed(from, to);
      return true;
    }
    // The count is capped by the room at the target slot. For example, amount 30 with capacity 20
    // places 20 and returns false even though 20 items moved. The clone carries the moved count,
    // so the source item keeps its remainder.
    var count = System.Math.Min(amount, VaultStackTransfer.CapacityAt(to, target, item));
    if (count == 0) return false;
    var stack = item.Clone();
    stack.m_stack = count;
    if (!VaultStackTransfer.TryPlace(to, target, stack, out _, out _)) return false;
    RemoveQuantity(from, item, count);
    Changed(from, to);
    return count == amount;
  }

  private static void RemoveQuantity(Inventory inventory, ItemDrop.ItemData item, int count)
  {
    item.m_stack -= count;
    // The item is removed from the inventory's list once its stack reaches zero.
    if (item.m_stack == 0) inventory.GetAllItems().Remove(item);
  }

  private static void Changed(Inventory from, Inventory to)
  {
    NotifyInventoryChanged(from);
    // When source and target are the same inventory, it is notified once.
    if (from != to) NotifyInventoryChanged(to);
  }

  [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData))]
  private static class MoveStack
  {
    private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData? item)
    {
      if (!IsVaultTransfer(fromInventory, __instance))
        return CanMoveOutOfBag(fromInventory, __instance);
      // Returns false even when `item` is null, so the vanilla move never runs for vault
      // transfers.
      if (item is not null) MoveBatch(fromInventory, __instance, selected: item);
      return false;
    }
  }

  [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
  private static class DropStack
  {
    /// <summary>
    /// Runs after other prefixes on this method. Outside vault transfers, moving between the local
    /// bag and any other inventory, in either direction, waits on settlement.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(InventoryGrid __instance, Inventory fromInventory,
        ItemDrop.ItemData? item, int amount, Vector2i pos, ref bool __result)
    {
      var to = __instance.GetInventory();
      if (!IsVaultTransfer(fromInventory, to))
      {
        if (fromInventory != to && (IsLocalBag(fromInventory) || IsLocalBag(to)))
          return SettleHostedVaultBeforeExport();
        return true;
      }
      __result = MoveToSlot(fromInventory, to, item, amount, pos);
      return false;
    }
  }

  [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
  private static class TakeAll
  {
    private static bool Prefix(Inventory __instance, Inventory fromInventory)
    {
      if (!IsVaultTransfer(fromInventory, __instance))
        return CanMoveOutOfBag(fromInventory, __instance);
      // `preferSourceSlots` tries to keep each item in the same grid position it had in the
      // source.
      MoveBatch(fromInventory, __instance, preferSourceSlots: true);
      return false;
    }
  }

  [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
  private static class PlaceStacks
  {
    private static bool Prefix(Inventory __instance, Inventory fromInventory, bool message, ref int __result)
    {
      if (!IsVaultTransfer(fromInventory, __instance))
        return CanMoveOutOfBag(fromInventory, __instance);
      var placed = MoveBatch(fromInventory, __instance, matchingOnly: true);
      if (message && Player.m_localPlayer)
        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
            placed > 0 ? "$msg_stackall " + placed : "$msg_stackall_none");
      if (Game.instance) Game.instance.IncrementPlayerStat(PlayerStatType.PlaceStacks, 1f);
      __result = placed;
      return false;
    }
  }
}
