/*
 * Guards bank save files with revisions: each write records a number, a SHA-256 digest of the
 * payload and a chain hash over the previous chain and the new digest, and each read checks the
 * digest before handing out the stream. WorldSaveCheckpoint keeps these files per world under the
 * world save folder and refuses a character whose record is ahead of the world's or differs at the
 * same number. CharacterSaveCheckpoint keeps those records in the player's custom data and a
 * confirmed character revision counter in its own file. DescribeNext counts from Current, which
 * only AcceptRead and Write change, so reading and accepting comes before writing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DvergrQuartermaster;

// One save file holding the payload, with its revision text beside it in a .revision file. Every
// write goes to temp files first and replaces the old ones only once complete.
internal sealed class SaveFileCheckpoint
{
    private readonly string path;
    /// <summary>
    /// Revision found by the last OpenRead, held until AcceptRead.
    /// </summary>
    private SaveRevision read = new(0, "-");
    /// <summary>
    /// Number 0 with digest "-" until a read is accepted or a write completes.
    /// </summary>
    internal SaveRevision Current { get; private set; } = new(0, "-");

    private SaveFileCheckpoint(string path) => this.path = path;

    internal static SaveFileCheckpoint Open(string path) => new(path);

    // Null when no file exists. The revision is taken only on AcceptRead.
    internal FileStream OpenRead()
    {
        read = new SaveRevision(0, "-");
        if (!File.Exists(path)) return null;
        // The .revision text must parse, and the payload's SHA-256 hex must equal its digest.
        if (!SaveRevision.TryParse(File.ReadAllText(path + ".revision"), false, out read))
            throw new InvalidDataException("Invalid save revision in " + path);
        FileStream file = File.OpenRead(path);
        using (SHA256 hasher = SHA256.Create())
            if (!read.Digest.Equals(BitConverter.ToString(hasher.ComputeHash(file)).Replace("-", "")))
            {
                file.Dispose();
                throw new InvalidDataException("Damaged save file " + path);
            }
        // Rewinds after hashing so the caller reads from the start.
        file.Position = 0;
        return file;
    }

    internal void AcceptRead() => Current = read;

    internal SaveRevision DescribeNext(byte[] payload)
    {
        string digest = Hash(payload);
        // The number is Current plus one; the chain hashes Current.Chain, empty if null, followed
        // by the new digest, so each revision depends on all earlier ones. Example: from revision
        // 3 the next is 4.
        return new SaveRevision(Current.Number + 1, digest, Hash(Encoding.UTF8.GetBytes((Current.Chain ?? "") + digest)));
    }

    internal void Write(Action<Stream> write, SaveRevision expected = default, Action beforeCommit = null)
    {
        MemoryStream payload = new();
        write(payload);
        byte[] data = payload.ToArray();
        SaveRevision next = DescribeNext(data);
        // An expected revision with number 0 skips the check.
        if (expected.Number != 0 && !expected.Matches(next))
            throw new InvalidDataException("The save does not produce the expected revision.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp", revision = path + ".revision.tmp";
        try
        {
            // The payload is flushed to disk with Flush(true) before the revision text is written.
            using (FileStream file = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                file.Write(data, 0, data.Length);
                file.Flush(true);
            }
            File.WriteAllText(revision, next.ToString());
            // beforeCommit runs after both temp files exist but before either replaces a live
            // file; if it throws, the old files stay and the temps are deleted.
            beforeCommit?.Invoke();
            // The payload is swapped in before its revision, and Current moves only after both
            // succeed.
            Replace(temporary, path);
            Replace(revision, path + ".revision");
        }
        finally
        {
            // Runs on every exit; after successful replaces the temp files no longer exist.
            if (File.Exists(temporary)) File.Delete(temporary);
            if (File.Exists(revision)) File.Delete(revision);
        }
        Current = next;
    }

    internal static void Replace(string source, string destination, string backup = null)
    {
        // File.Replace needs an existing destination, so a first write moves the file instead.
        if (File.Exists(destination)) File.Replace(source, destination, backup);
        else File.Move(source, destination);
    }

    internal static string Hash(byte[] data)
    {
        using SHA256 hasher = SHA256.Create();
        // Uppercase hex without dashes, the same form OpenRead compares against.
        return BitConverter.ToString(hasher.ComputeHash(data)).Replace("-", "");
    }
}

internal static class WorldSaveCheckpoint
{
    /// <summary>
    /// The file name is the world id in invariant culture, a dot, then the save name.
    /// </summary>
    internal static string PathFor(long world, string name) =>
        Path.Combine(World.GetWorldSavePath(FileHelpers.FileSource.Local), "DvergrQuartermaster",
            world.ToString(CultureInfo.InvariantCulture) + "." + name);

    internal static SaveFileCheckpoint Open(string path, string name) => SaveFileCheckpoint.Open(path);

    // A character that has seen a newer or different revision than this world holds is refused.
    internal static void CheckCharacter(long world, string name, SaveRevision character)
    {
        SaveFileCheckpoint checkpoint = Open(PathFor(world, name), name);
        // The stream only serves to validate and is closed at once; a missing file leaves revision
        // 0.
        checkpoint.OpenRead()?.Dispose();
        checkpoint.AcceptRead();
        SaveRevision current = checkpoint.Current;
        // Example: a character at 5 against a world at 4 is refused, as is a matching number with
        // a different digest; a character at 3 passes.
        if (character.Number > current.Number || character.Number == current.Number && character.Digest != current.Digest)
            throw new InvalidDataException("The world's " + name + " save is older than this character.");
    }
}

// The character side: the vault revisions a character has seen, and confirmed host character saves.
internal static class CharacterSaveCheckpoint
{
    private static string Key(long world, string name) =>
        "solrenia.dvergrquartermaster.save/" + world.ToString(CultureInfo.InvariantCulture) + "/" + name;

    /// <summary>
    /// Needs a running game with a profile and a session not flagged DoNotSave; tell decides
    /// whether the player sees why.
    /// </summary>
    internal static bool CanSaveCharacter(bool tell)
    {
        bool ok = Game.instance && Game.instance.GetPlayerProfile() != null &&
            !SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DoNotSave);
        if (!ok && tell) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "A writable character save is required to use the bank.");
        return ok;
    }

    internal static bool CanInteract(Player player) => player && CanSaveCharacter(true);

    internal static SaveRevision WorldRecord(Player player, long world, string name)
    {
        // With no record the default revision comes back, with number 0.
        if (!player.m_customData.TryGetValue(Key(world, name), out string text)) return default;
        if (!SaveRevision.TryParse(text, false, out SaveRevision revision))
            throw new InvalidDataException("Unreadable bank save record on this character.");
        return revision;
    }

    internal static void Observe(Player player, long world, string name, SaveRevision revision) =>
        player.m_customData[Key(world, name)] = revision.ToString();

    // Returns the checkpoint path and the next revision for this character's save, or null.
    internal static string Stage(Player player, out long revision)
    {
        // The revision stays 0 when saving is not allowed.
        revision = 0;
        if (!CanSaveCharacter(false)) return null;
        string path = PathFor(player.GetPlayerID());
        // The next revision is the confirmed counter plus one; with no file the counter is 0, so
        // the first is 1.
        revision = ReadConfirmed(path) + 1;
        return path;
    }

    internal static string PathFor(long actor) =>
        Path.Combine(World.GetWorldSavePath(FileHelpers.FileSource.Local), "DvergrQuartermaster",
            "character." + actor.ToString(CultureInfo.InvariantCulture));

    internal static long ReadConfirmed(string path) =>
        File.Exists(path) ? long.Parse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture) : 0;

    internal static void Confirm(string path, long revision)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written to a .tmp file first, then swapped in through Replace.
        File.WriteAllText(path + ".tmp", revision.ToString(CultureInfo.InvariantCulture));
        SaveFileCheckpoint.Replace(path + ".tmp", path);
    }
}
