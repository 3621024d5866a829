/*
 * Packs several items into one transfer payload and frames payloads on the wire. A batch is an int
 * count followed by up to MaxEntries length-prefixed serialized items, and ReadItems rejects the
 * whole batch on any bad length, unreadable item, repeated grid position or leftover byte.
 * WritePayload and TryReadPayload tell a batch from a single item by one optional trailing
 * BatchKind byte. PlanStackDeposit stages items into a vault only when each one stacks onto a
 * prefab the vault already holds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DvergrQuartermaster;

internal static class VaultBatch
{
	internal const int MaxEntries = 600;
	internal const int MaxPayloadBytes = 491_520;
	private const byte BatchKind = 1;

	internal static bool IsTransferable(ItemDrop.ItemData item)
	{
		return item != null && item.m_dropPrefab && !item.m_equipped && !item.m_shared.m_questItem &&
			item.m_stack > 0 && item.m_stack <= item.m_shared.m_maxStackSize;
	}

	internal static VaultInventoryPlan PlanStackDeposit(Inventory vault, List<ItemDrop.ItemData> incoming)
	{
		HashSet<GameObject> vaultPrefabs = vault.GetAllItems().Select(item => item.m_dropPrefab).ToHashSet();
		VaultInventoryPlan plan = new(vault);
		foreach (ItemDrop.ItemData item in incoming)
		{
			// Any item whose prefab the vault lacks, or that stages only in part, rejects the
			// whole deposit with null.
			if (vaultPrefabs.Contains(item.m_dropPrefab) && plan.Stage(item, item.m_stack) == item.m_stack)
				continue;
			return null;
		}
		return plan;
	}

	internal static ZPackage BeginItems(int count)
	{
		ZPackage package = new();
		package.Write(count);
		return package;
	}

	internal static byte[] SerializeStack(ItemDrop.ItemData item, int count)
	{
		ItemDrop.ItemData copy = item.Clone();
		copy.m_stack = count;
		ZPackage package = new();
		copy.Save(package);
		return package.GetArray();
	}

	internal static List<ItemDrop.ItemData> ReadItems(byte[] bytes)
	{
		// A payload must hold more than the 4-byte count to contain any item.
		if (bytes.Length <= 4 || bytes.Length > MaxPayloadBytes) return null;
		ZPackage package = new(bytes);
		int count = package.ReadInt();
		if (count <= 0 || count > MaxEntries) return null;
		List<ItemDrop.ItemData> items = new(count);
		HashSet<Vector2i> positions = new();
		for (int index = 0; index < count; ++index)
		{
			if (package.Size() - package.GetPos() < 4) return null;
			int length = package.ReadInt();
			if (length <= 0 || length > SharedVaultReceipt.MaxItemBytes ||
				length > package.Size() - package.GetPos()) return null;
			ItemDrop.ItemData item = QuartermasterPlugin.ReadTransferredItem(package.ReadByteArray(length));
			// Two items claiming the same grid position make the batch invalid.
			if (item == null || !positions.Add(item.m_gridPos)) return null;
			items.Add(item);
		}
		return package.GetPos() == package.Size() ? items : null;
	}

	internal static void WritePayload(ZPackage package, byte[] bytes, bool batch)
	{
		package.Write(bytes);
		if (batch) package.Write(BatchKind);
	}

	internal static bool TryReadPayload(ZPackage package, out byte[] bytes, out bool batch)
	{
		bytes = null;
		batch = false;
		if (package.Size() - package.GetPos() < 4) return false;
		int length = package.ReadInt();
		if (length <= 0 || length > MaxPayloadBytes) return false;
		// After the payload, exactly 0 trailing bytes means a single item and exactly 1 means a
		// batch. Anything else is rejected.
		int trailing = package.Size() - package.GetPos() - length;
		if (trailing != 0 && trailing != 1) return false;
		batch = trailing == 1;
		// A single item must also fit within SharedVaultReceipt.MaxItemBytes.
		if (!batch && length > SharedVaultReceipt.MaxItemBytes) return false;
		bytes = package.ReadByteArray(length);
		return !batch || package.ReadByte() == BatchKind;
	}
}
