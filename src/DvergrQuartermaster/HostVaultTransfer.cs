/*
 * Records one pending vault transfer: the player id, profile file, save source, transfer id,
 * character revision, the save revisions before and after, and the vault bytes. `Write` and `Read`
 * use a versioned binary layout. `Write` writes to a `.tmp` file, forces it to disk and then
 * replaces the real file with it. `TryReadCharacter` loads the named character save and checks its
 * player data for a marker built from the world key and transfer id, to tell whether that save
 * already holds the transfer.
 */
using System;
using HarmonyLib;

namespace DvergrQuartermaster;

internal sealed class HostVaultTransfer
{
  /// <summary>
  /// Upper bound on the vault payload length, enforced when writing and when reading.
  /// </summary>
  private const int MaxBytes = 2147482623;
  internal long Actor;
  internal string Profile;
  internal FileHelpers.FileSource Source;
  internal System.Guid Id;
  internal long CharacterRevision;
  internal SaveRevision Before;
  internal SaveRevision After;
  internal byte[] Vault;

  /// <summary>
  /// Invariant-culture formatting keeps the world number's text the same on every locale, so the
  /// marker searched in `TryReadCharacter` matches.
  /// </summary>
  internal static string Key(long world) => "examplemaker.dvergrquartermaster.host-vault/" +
      world.ToString(System.Globalization.CultureInfo.InvariantCulture);

  /// <summary>
  /// Returns null when the file or its directory is missing, while any malformed content throws.
  /// Fields are read in the same order `Write` emits them.
  /// </summary>
  internal static HostVaultTransfer? Read(string path)
  {
    System.IO.FileStream opened;
    try
    {
      opened = System.IO.File.OpenRead(path);
    }
    catch (System.IO.FileNotFoundException)
    {
      return null;
    }
    catch (System.IO.DirectoryNotFoundException)
    {
      return null;
    }
    using System.IO.FileStream file = opened;
    if (file.Length > System.Int32.MaxValue)
      throw new System.IO.InvalidDataException("Invalid pending Quartermaster vault transfer size.");
    using var reader = new System.IO.BinaryReader(file);
    if (reader.ReadInt32() != 1)
      throw new System.IO.InvalidDataException("Unknown pending Quartermaster vault transfer.");
    var transfer = new HostVaultTransfer { Actor = reader.ReadInt64(), Profile = reader.ReadString(),
      Source = (FileHelpers.FileSource)reader.ReadInt32(), Id = new(reader.ReadBytes(16)),
      CharacterRevision = reader.ReadInt64() };
    // `After` must be exactly one revision past `Before` (for example 7 then 8) and must carry a
    // chain.
    if (transfer.Actor == 0L || transfer.CharacterRevision <= 0L || transfer.Id == System.Guid.Empty ||
        !ValidProfile(transfer.Profile) ||
        transfer.Source is not (FileHelpers.FileSource.Local or FileHelpers.FileSource.ThisMachine or FileHelpers.FileSource.Cloud) ||
        !SaveRevision.TryParse(reader.ReadString(), false, out transfer.Before) ||
        !SaveRevision.TryParse(reader.ReadString(), false, out transfer.After) ||
        transfer.After.Number - 1L != transfer.Before.Number || transfer.After.Chain == null)
      throw new System.IO.InvalidDataException("Invalid pending Quartermaster vault transfer.");
    var length = reader.ReadInt32();
    // The declared length must equal the bytes left in the file, so both truncated and trailing
    // data are rejected.
    if (length <= 0 || length > MaxBytes || length != file.Length - file.Position)
      throw new System.IO.InvalidDataException("Invalid pending Quartermaster vault payload.");
    transfer.Vault = reader.ReadBytes(length);
    if (transfer.Vault.Length != length)
      throw new System.IO.EndOfStreamException("Incomplete pending Quartermaster vault transfer.");
    return transfer;
  }

  internal void Write(string path)
  {
    if (!ValidProfile(Profile) || Vault.Length > MaxBytes)
      throw new System.IO.InvalidDataException("Cannot record this Quartermaster vault transfer.");
    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
    var temporary = path + ".tmp";
    using (var file = new System.IO.FileStream(temporary, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
    using (var writer = new System.IO.BinaryWriter(file))
    {
      writer.Write(1);
      writer.Write(Actor);
      writer.Write(Profile);
      writer.Write((int)Source);
      writer.Write(Id.ToByteArray());
      writer.Write(CharacterRevision);
      writer.Write(Before.ToString());
      writer.Write(After.ToString());
      writer.Write(Vault.Length);
      writer.Write(Vault);
      writer.Flush();
      // Flushing with `true` pushes the data to disk before the temporary file replaces the real
      // one.
      file.Flush(true);
    }
    SaveFileCheckpoint.Replace(temporary, path);
  }

  /// <summary>
  /// Returns false when cloud storage cannot be mounted, the profile fails to load, it belongs to
  /// another player id, or it has no player data. Otherwise it returns true, with `applied` telling
  /// whether the marker was found. A cloud mount made here is always released in `finally`.
  /// </summary>
  internal bool TryReadCharacter(long world, FileHelpers.FileSource source, out bool applied)
  {
    applied = false;
    var mounted = false;
    try
    {
      if (source == FileHelpers.FileSource.Cloud && FileHelpers.CloudStorageSupported)
      {
        mounted = FileHelpers.Mount(Splatform.SaveDataAccess.Player);
        if (!mounted) return false;
      }
      var profile = new PlayerProfile(Profile, source);
      if (!profile.Load() || profile.GetPlayerID() != Actor ||
          PlayerData.GetValue(profile) is not byte[] bytes) return false;
      // The marker is the `ZPackage` encoding of the key followed by the id in "N" form (32 hex
      // digits, no hyphens). It is searched for as one contiguous byte sequence.
      var marker = new ZPackage();
      marker.Write(Key(world));
      marker.Write(Id.ToString("N"));
      applied = bytes.AsSpan().IndexOf(marker.GetArray()) >= 0;
      return true;
    }
    finally
    {
      if (mounted) FileHelpers.Unmount(Splatform.UnmountMode.Immediately);
    }
  }

  /// <summary>
  /// Accepts only a bare file name: it must be non-empty, have no directory part and contain no
  /// invalid file-name characters.
  /// </summary>
  private static bool ValidProfile(string file) => !string.IsNullOrEmpty(file) &&
      file == System.IO.Path.GetFileName(file) && file.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
  private static readonly System.Reflection.FieldInfo PlayerData = AccessTools.Field(typeof(PlayerProfile), "m_playerData")!;
}
