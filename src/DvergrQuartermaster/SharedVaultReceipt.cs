/*
 * Serializes two peer-keyed journals into a ZPackage and reads them back: pending withdrawals
 * (receipt id, item bytes, batch flag) and transfer records (score, id, outcome). Each reader
 * takes a null or fully consumed package as an empty journal. Each reader checks the leading tag,
 * the entry count and the payload lengths, and throws InvalidDataException on the first bad value.
 * Each reader accepts two tags, but each writer emits one chosen layout. Digest is a plain SHA-256
 * of the given bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DvergrQuartermaster;

internal sealed class SharedVaultReceipt
{
	private const int JournalTag = 1146181169;
	/// <summary>
	/// Under this tag every entry carries a bool batch flag after its id. Under JournalTag no flag
	/// is written and every entry is a single item.
	/// </summary>
	private const int BatchJournalTag = 1146181172;
	internal const int MaxPending = 1024;
	internal const int MaxItemBytes = 16384;
	internal readonly Guid Id;
	internal readonly byte[] Item;
	internal readonly bool Batch;
	private const int DepositTag = 1146181170;
	private const int TransferTag = 1146181171;

	internal SharedVaultReceipt(Guid id, byte[] item, bool batch = false)
	{
		Id = id;
		Item = item;
		Batch = batch;
	}

	internal static byte[] Digest(byte[] data)
	{
		using SHA256 hasher = SHA256.Create();
		return hasher.ComputeHash(data);
	}

	internal static Dictionary<string, SharedVaultReceipt> ReadPending(ZPackage package)
	{
		Dictionary<string, SharedVaultReceipt> pending = new(StringComparer.Ordinal);
		// A package with nothing left to read is treated as an empty journal, not as an error.
		if (package == null || package.GetPos() == package.Size())
			return pending;
		int tag = package.ReadInt();
		if (tag != BatchJournalTag && tag != JournalTag)
			throw new InvalidDataException("Unknown vault withdrawal journal.");
		int count = package.ReadInt();
		if (count < 0 || count > MaxPending)
			throw new InvalidDataException("Invalid vault withdrawal count.");
		for (int index = 0; index < count; ++index)
		{
			string peer = package.ReadString();
			Guid id = new(package.ReadByteArray(16));
			bool batch = tag == BatchJournalTag && package.ReadBool();
			int length = package.ReadInt();
			// A batch payload may be up to VaultBatch.MaxPayloadBytes and a single item only
			// MaxItemBytes. Neither may claim more bytes than remain in the package.
			if (length <= 0 || length > (batch ? VaultBatch.MaxPayloadBytes : MaxItemBytes) ||
				length > package.Size() - package.GetPos())
				throw new InvalidDataException("Invalid vault withdrawal payload.");
			// Dictionary.Add throws on a repeated peer key, so a journal naming a peer twice fails
			// to load.
			pending.Add(peer, new SharedVaultReceipt(id, package.ReadByteArray(length), batch));
		}
		return pending;
	}

	internal static void WritePending(ZPackage package, Dictionary<string, SharedVaultReceipt> pending)
	{
		// The batch layout is written only if at least one receipt is a batch. An all-single
		// journal keeps the flagless JournalTag layout that older readers handle.
		bool batch = pending.Values.Any(receipt => receipt.Batch);
		package.Write(batch ? BatchJournalTag : JournalTag);
		package.Write(pending.Count);
		foreach (KeyValuePair<string, SharedVaultReceipt> pair in pending)
		{
			package.Write(pair.Key);
			// Writes the 16 Guid bytes raw, with no length prefix, to match ReadByteArray(16) on
			// read.
			foreach (byte value in pair.Value.Id.ToByteArray()) package.Write(value);
			if (batch) package.Write(pair.Value.Batch);
			package.Write(pair.Value.Item);
		}
	}

	internal static Dictionary<string, (long score, Guid id, VaultTransferOutcome outcome)> ReadDeposits(ZPackage package)
	{
		Dictionary<string, (long, Guid, VaultTransferOutcome)> deposits = new(StringComparer.Ordinal);
		if (package == null || package.GetPos() == package.Size())
			return deposits;
		int tag = package.ReadInt();
		if (tag != DepositTag && tag != TransferTag)
			throw new InvalidDataException("Unknown vault transfer journal.");
		int count = package.ReadInt();
		if (count < 0 || count > 100_000)
			throw new InvalidDataException("Invalid vault transfer count.");
		for (int index = 0; index < count; ++index)
		{
			string peer = package.ReadString();
			long score = package.ReadLong();
			Guid id = new(package.ReadByteArray(16));
			// DepositTag entries carry no outcome byte and are read as Accepted.
			VaultTransferOutcome outcome = tag == TransferTag ? (VaultTransferOutcome)package.ReadByte() : VaultTransferOutcome.Accepted;
			// Only Accepted and Returned are valid; any other byte value rejects the whole
			// journal.
			if (outcome != VaultTransferOutcome.Accepted && outcome != VaultTransferOutcome.Returned)
				throw new InvalidDataException("Unknown vault transfer outcome.");
			deposits.Add(peer, (score, id, outcome));
		}
		return deposits;
	}

	/// <summary>
	/// Always writes the TransferTag layout, so every entry ends with its outcome byte.
	/// </summary>
	internal static void WriteDeposits(ZPackage package,
		Dictionary<string, (long score, Guid id, VaultTransferOutcome outcome)> deposits)
	{
		package.Write(TransferTag);
		package.Write(deposits.Count);
		foreach (KeyValuePair<string, (long score, Guid id, VaultTransferOutcome outcome)> pair in deposits)
		{
			package.Write(pair.Key);
			package.Write(pair.Value.score);
			foreach (byte value in pair.Value.id.ToByteArray()) package.Write(value);
			package.Write((byte)pair.Value.outcome);
		}
	}
}
