using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster
{
    /// <summary>Routes inventory transfers to and from the open hosted vault.</summary>
    internal static class HostedVaultMoves
    {
        /// <summary>
        /// True only when both sides exist and at least one of them is the open hosted vault. A
        /// null side always goes back to the game's own handling.
        /// </summary>
        private static bool IsVaultTransfer(Inventory from, Inventory to)
        {
            return from != null && to != null && (QuartermasterPlugin.IsOpenHostedVaultInventory(from) ||
                QuartermasterPlugin.IsOpenHostedVaultInventory(to));
        }

        /// <summary>
        /// Equipped items, quest items, empty stacks and items with no drop prefab never move
        /// through the vault path.
        /// </summary>
        private static bool CanMove(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab && item.m_stack > 0 && !item.m_equipped && !item.m_shared.m_questItem;
        }

        private static bool IsLocalBag(Inventory inventory)
        {
            return Player.m_localPlayer && inventory == Player.m_localPlayer.GetInventory();
        }

        /// <summary>
        /// A move inside one inventory always passes, as does a move whose source is not the local
        /// player's bag. Anything leaving the bag waits on SettleHostedVaultBeforeExport and is
        /// blocked when that returns false.
        /// </summary>
        private static bool CanMoveOutOfBag(Inventory from, Inventory to)
        {
            return from == to || !IsLocalBag(from) || QuartermasterPlugin.SettleHostedVaultBeforeExport();
        }

        /// <summary>
        /// Stages every eligible stack into one plan, applies it once, then takes the staged
        /// amounts from the source. Returns the units moved; 0 means nothing changed and no
        /// notification was sent.
        /// </summary>
        internal static int MoveBatch(Inventory from, Inventory to, bool matchingOnly = false,
            bool preferSourceSlots = false, ItemDrop.ItemData selected = null)
        {
            if (from == to) return 0;
            // With matchingOnly, only item kinds the target already holds are moved.
            HashSet<GameObject> accepted = matchingOnly ? to.GetAllItems().Select(item => item.m_dropPrefab).ToHashSet() : null;
            ItemDrop.ItemData[] sources = selected == null ? from.GetAllItems().ToArray() : new[] { selected };
            // Whole-inventory moves skip items whose row is at or past TransferRows(from). A
            // single selected item is exempt from this limit.
            int rows = QuartermasterPlugin.TransferRows(from);
            VaultInventoryPlan batch = new(to);
            List<(ItemDrop.ItemData item, int amount)> moved = new();
            int total = 0;
            foreach (ItemDrop.ItemData item in sources)
            {
                // ContainsItem skips an item that is no longer in the source.
                if (!CanMove(item) || (selected == null && item.m_gridPos.y >= rows) || accepted != null &&
                    !accepted.Contains(item.m_dropPrefab) || !from.ContainsItem(item)) continue;
                // A result of 0 skips the item. Any other amount is exactly what is later removed
                // from the source.
                int amount = batch.Stage(item, item.m_stack,
                    preferSourceSlots ? item.m_gridPos : null);
                if (amount == 0) continue;
                moved.Add((item, amount));
                total += amount;
            }
            if (total > 0)
            {
                // The source loses items only after Apply returns, so a throw while applying
                // leaves the source untouched.
                batch.Apply();
                foreach ((ItemDrop.ItemData item, int amount) in moved) RemoveQuantity(from, item, amount);
                Changed(from, to);
            }
            return total;
        }

        /// <summary>
        /// Returns true only when the whole requested amount landed. A partial move still changes
        /// both inventories but returns false.
        /// </summary>
        internal static bool MoveToSlot(Inventory from, Inventory to, ItemDrop.ItemData item, int amount, Vector2i target)
        {
            if (!CanMove(item) || !from.ContainsItem(item) || amount < 1 || amount > item.m_stack ||
                !VaultStackTransfer.ContainsTransferSlot(to, target)) return false;
            ItemDrop.ItemData existing = to.GetItemAt(target.x, target.y);
            // Dropping a stack onto its own slot counts as done, with no change.
            if (existing == item) return true;
            if (existing != null && !VaultStackTransfer.SameStackData(existing, item))
            {
                // A different item in the target slot is swapped only when the whole stack is
                // dragged and the occupant can itself move.
                if (amount != item.m_stack || !CanMove(existing)) return false;
                // Across inventories the two entries change lists first. Within one inventory only
                // their positions are exchanged.
                if (from != to)
                {
                    from.GetAllItems().Remove(item);
                    to.GetAllItems().Remove(existing);
                    from.GetAllItems().Add(existing);
                    to.GetAllItems().Add(item);
                }
                existing.m_gridPos = item.m_gridPos;
                item.m_gridPos = target;
                Changed(from, to);
                return true;
            }
            int move = Math.Min(amount, VaultStackTransfer.CapacityAt(to, target, item));
            if (move == 0) return false;
            // A clone carries the moved part, so the source stack is reduced only after TryPlace
            // succeeds.
            ItemDrop.ItemData incoming = item.Clone();
            incoming.m_stack = move;
            ItemDrop.ItemData landed; int rejected;
            if (!VaultStackTransfer.TryPlace(to, target, incoming, out landed, out rejected)) return false;
            RemoveQuantity(from, item, move);
            Changed(from, to);
            return move == amount;
        }

        /// <summary>
        /// Callers never pass more than the stack holds. A stack that reaches 0 is removed from the
        /// list.
        /// </summary>
        private static void RemoveQuantity(Inventory inventory, ItemDrop.ItemData item, int count)
        {
            item.m_stack -= count;
            if (item.m_stack == 0) inventory.GetAllItems().Remove(item);
        }

        private static void Changed(Inventory from, Inventory to)
        {
            QuartermasterPlugin.NotifyInventoryChanged(from);
            // One notification per inventory, even when source and target are the same.
            if (from != to) QuartermasterPlugin.NotifyInventoryChanged(to);
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData))]
        private static class MoveStack
        {
            /// <summary>
            /// Returning false skips the game's method. A null item in a vault transfer moves
            /// nothing but still blocks the original.
            /// </summary>
            private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
            {
                if (!IsVaultTransfer(fromInventory, __instance)) return CanMoveOutOfBag(fromInventory, __instance);
                if (item != null) MoveBatch(fromInventory, __instance, preferSourceSlots: false, selected: item);
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
        private static class DropStack
        {
            /// <summary>
            /// Runs last among prefixes, so the vault path has the final say on the drop.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static bool Prefix(InventoryGrid __instance, Inventory fromInventory,
                ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
            {
                Inventory target = __instance.GetInventory();
                if (!IsVaultTransfer(fromInventory, target))
                {
                    // Drops between the local bag and another inventory go through the same export
                    // check.
                    if (fromInventory != target && (IsLocalBag(fromInventory) || IsLocalBag(target)))
                        return QuartermasterPlugin.SettleHostedVaultBeforeExport();
                    return true;
                } else __result = MoveToSlot(fromInventory, target, item, amount, pos);
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
        private static class TakeAll
        {
            private static bool Prefix(Inventory __instance, Inventory fromInventory)
            {
                if (!IsVaultTransfer(fromInventory, __instance)) return CanMoveOutOfBag(fromInventory, __instance);
                // Keeps items in their own grid positions where the vault allows.
                MoveBatch(fromInventory, __instance, preferSourceSlots: true);
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
        private static class PlaceStacks
        {
            private static bool Prefix(Inventory __instance, Inventory fromInventory, bool message, ref int __result)
            {
                if (!IsVaultTransfer(fromInventory, __instance)) return CanMoveOutOfBag(fromInventory, __instance);
                int moved = MoveBatch(fromInventory, __instance, matchingOnly: true);
                if (message && Player.m_localPlayer)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
                // The stat counts every use, even when nothing moved.
                if (Game.instance) Game.instance.IncrementPlayerStat(PlayerStatType.PlaceStacks, 1f);
                // With message set, the caller gets the number moved; otherwise it gets the
                // target's total item count.
                __result = message ? moved : __instance.CountItems(null);
                return false;
            }
        }
    }

    /// <summary>A pending vault transfer record, written atomically and read back on recovery.</summary>
    internal sealed class HostVaultTransfer
    {
        private static readonly FieldInfo PlayerData =
            AccessTools.Field(typeof(PlayerProfile), "m_playerData");
        /// <summary>
        /// Payload size cap, enforced on both write and read.
        /// </summary>
        private const int MaxBytes = 2147482623;

        internal long Actor;
        internal string Profile;
        internal FileHelpers.FileSource Source;
        internal Guid Id;
        internal long CharacterRevision;
        internal SaveRevision Before, After;
        internal byte[] Vault;

        /// <summary>
        /// Invariant culture keeps the key text the same under any system locale. It is matched
        /// byte for byte inside saved character data.
        /// </summary>
        internal static string Key(long world)
            => "example.dvergrquartermaster.host-vault/" + world.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns null when no record exists; a corrupt, truncated or unknown record throws
        /// instead. Field order must match Write exactly.
        /// </summary>
        internal static HostVaultTransfer Read(string path)
        {
            FileStream stream;
            try { stream = File.OpenRead(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
            using (stream)
            {
                if (stream.Length > int.MaxValue) throw new InvalidDataException("Invalid pending Quartermaster vault transfer size.");
                using BinaryReader reader = new(stream);
                if (reader.ReadInt32() != 1) throw new InvalidDataException("Unknown pending Quartermaster vault transfer.");
                HostVaultTransfer transfer = new()
                {
                    Actor = reader.ReadInt64(), Profile = reader.ReadString(),
                    Source = (FileHelpers.FileSource)reader.ReadInt32(), Id = new Guid(reader.ReadBytes(16)),
                    CharacterRevision = reader.ReadInt64()
                };
                // After must follow Before by exactly one revision: Before 41 pairs only with
                // After 42.
                if (transfer.Actor == 0 || transfer.CharacterRevision <= 0 || transfer.Id == Guid.Empty ||
                    !ValidProfile(transfer.Profile) ||
                    transfer.Source is not (FileHelpers.FileSource.Local or FileHelpers.FileSource.WorldCloud or FileHelpers.FileSource.SharedCloud) ||
                    !SaveRevision.TryParse(reader.ReadString(), false, out transfer.Before) ||
                    !SaveRevision.TryParse(reader.ReadString(), false, out transfer.After) ||
                    transfer.After.Number - 1 != transfer.Before.Number || transfer.After.Chain == null)
                    throw new InvalidDataException("Invalid pending Quartermaster vault transfer.");
                int count = reader.ReadInt32();
                // The length must account for every remaining byte, so trailing data is rejected
                // as well as short files.
                if (count <= 0 || count > MaxBytes || count != stream.Length - stream.Position)
                    throw new InvalidDataException("Invalid pending Quartermaster vault payload.");
                transfer.Vault = reader.ReadBytes(count);
                // ReadBytes returns fewer bytes at end of stream instead of throwing.
                if (transfer.Vault.Length != count) throw new EndOfStreamException("Incomplete pending Quartermaster vault transfer.");
                return transfer;
            }
        }

        internal void Write(string path)
        {
            // Local profile names are native file names; reject any path separator or NUL before use.
            if (!ValidProfile(Profile) || Vault.Length > MaxBytes)
                throw new InvalidDataException("Cannot record this Quartermaster vault transfer.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The record is built in a .tmp file beside the target and flushed to disk with
            // Flush(true) before it replaces path. Path is replaced only by a complete record.
            string tmp = path + ".tmp";
            using (FileStream stream = new(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using BinaryWriter writer = new(stream);
                // Format version. Read rejects any other value.
                writer.Write(1);
                writer.Write(Actor); writer.Write(Profile); writer.Write((int)Source); writer.Write(Id.ToByteArray());
                writer.Write(CharacterRevision);
                writer.Write(Before.ToString()); writer.Write(After.ToString());
                writer.Write(Vault.Length); writer.Write(Vault);
                writer.Flush(); stream.Flush(true);
            }
            SaveFileCheckpoint.Replace(tmp, path, null);
        }

        /// <summary>
        /// Returns false when the character cannot be checked: the mount failed, the profile did
        /// not load, it belongs to another player, or its data could not be read. On true, applied
        /// tells whether the saved character holds this transfer's marker.
        /// </summary>
        internal bool TryReadCharacter(long world, FileHelpers.FileSource source, out bool applied)
        {
            applied = false;
            bool mounted = false;
            try
            {
                // World-cloud saves need the local save store mounted first. The finally unmounts
                // it only when this call mounted it.
                if (source == FileHelpers.FileSource.WorldCloud && FileHelpers.CloudStorageSupported)
                {
                    mounted = FileHelpers.Mount(Splatform.SaveDataAccess.Local);
                    if (!mounted) return false;
                }
                PlayerProfile profile = new(Profile, source);
                byte[] save;
                if (!profile.Load() || profile.GetPlayerID() != Actor ||
                    !(PlayerData.GetValue(profile) is byte[] data)) return false;
                save = data;
                ZPackage probe = new();
                // The marker is the world key followed by the Id in "N" form, each
                // ZPackage-encoded. It is searched for as raw bytes anywhere in the saved data.
                probe.Write(Key(world)); probe.Write(Id.ToString("N"));
                applied = save.AsSpan().IndexOf(probe.GetArray()) >= 0;
                return true;
            }
            finally { if (mounted) FileHelpers.Unmount(Splatform.UnmountMode.Shutdown); }
        }

        /// <summary>
        /// Accepts only a bare file name, with no directory part and no invalid file-name
        /// characters.
        /// </summary>
        private static bool ValidProfile(string file) => !string.IsNullOrEmpty(file) &&
            file == Path.GetFileName(file) && file.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }
}
