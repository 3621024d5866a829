// The host's per-world record of coin-paid Dvergr sites and of the last answer given to each
// player. It is saved beside the vault, so a resent request gets its first answer after a restart.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DvergrQuartermaster;

internal sealed class WorkshopLedger
{
    internal enum Action { Place, Upgrade, Remove }
    /// <summary>
    /// Status carried in a Result, which is what a player is told about a request.
    /// </summary>
    internal enum Outcome { Returned, Placed, Removed, Upgraded }

    /// <summary>
    /// A payment request naming the site by Guid, plus prefab, position and network id used to find
    /// it. Prior chains the request to the actor's previous one. The field order matches Encode and
    /// Decode.
    /// </summary>
    internal readonly struct Request(Guid site, int prefab, Vector3 position, ZDOID networkId, Guid prior, Guid id, Action type, int paidLevels, byte[] coins)
    {
        public Guid Site { get; } = site;
        public int Prefab { get; } = prefab;
        public Vector3 Position { get; } = position;
        public ZDOID NetworkId { get; } = networkId;
        public Guid Prior { get; } = prior;
        public Guid Id { get; } = id;
        public Action Type { get; } = type;
        public int PaidLevels { get; } = paidLevels;
        public byte[] Coins { get; } = coins;

        /// <summary>
        /// Takes the site's identity fields from a live ZDO.
        /// </summary>
        public Request(ZDO site, Guid prior, Guid id, Action type, int paidLevels, byte[] coins)
            : this(DvergrBuildInvestment.SiteId(site), site.GetPrefab(), site.GetPosition(), site.m_uid, prior, id, type, paidLevels, coins) { }
    }

    internal readonly struct Result(Guid id, Outcome status, byte[] coins)
    {
        public Guid Id { get; } = id;
        public Outcome Status { get; } = status;
        public byte[] Coins { get; } = coins;

        /// <summary>
        /// Id, status and coins in this order; Read must mirror it, and Save and Load rely on both.
        /// </summary>
        public void Write(ZPackage package) { package.Write(Id.ToByteArray()); package.Write((int)Status); package.Write(Coins); }
        public static Result Read(ZPackage package) => new(new Guid(package.ReadByteArray()), (Outcome)package.ReadInt(), package.ReadByteArray());
    }

    // Where the site stood when the ledger recorded it, so Reconcile can find it again.
    internal readonly struct Build(int prefab, Vector3 position, ZDOID networkId, bool paid)
    {
        public int Prefab { get; } = prefab;
        public Vector3 Position { get; } = position;
        public ZDOID NetworkId { get; } = networkId;
        public bool Paid { get; } = paid;
    }

    /// <summary>
    /// PlacementCoins may be null when none were recorded, and Save writes a flag before it. Build
    /// may be null, and Reconcile then skips the entry.
    /// </summary>
    internal readonly struct Investment(bool removed, byte[] paid, byte[] placementCoins, Build? build)
    {
        public bool Removed { get; } = removed;
        public byte[] Paid { get; } = paid;
        public byte[] PlacementCoins { get; } = placementCoins;
        public Build? Build { get; } = build;
    }

    private readonly string path;
    /// <summary>
    /// Holds only each actor's latest result; Commit replaces the previous one.
    /// </summary>
    private readonly Dictionary<long, Result> receipts = new();
    private readonly Dictionary<Guid, Investment> investments = new();

    internal WorkshopLedger(long world)
    {
        path = WorldSaveCheckpoint.PathFor(world, "workshop");
        // A file in an unknown format makes the constructor throw rather than start with an empty
        // ledger.
        if (File.Exists(path)) Load(new ZPackage(File.ReadAllBytes(path)));
    }

    internal static byte[] Encode(Request request)
    {
        // Encode and Decode must keep the same field order.
        var package = new ZPackage();
        package.Write(request.Site.ToByteArray()); package.Write(request.Prefab); package.Write(request.Position); package.Write(request.NetworkId);
        package.Write(request.Prior.ToByteArray()); package.Write(request.Id.ToByteArray()); package.Write((int)request.Type);
        package.Write(request.PaidLevels); package.Write(request.Coins);
        return package.GetArray();
    }

    internal static Request Decode(ZPackage package)
    {
        var request = new Request(new Guid(package.ReadByteArray()), package.ReadInt(), package.ReadVector3(), package.ReadZDOID(),
            new Guid(package.ReadByteArray()), new Guid(package.ReadByteArray()), (Action)package.ReadInt(), package.ReadInt(), package.ReadByteArray());
        // Rejects a payload with trailing bytes or an Action value the enum does not define.
        if (package.GetPos() != package.Size() || !Enum.IsDefined(typeof(Action), request.Type)) throw new InvalidDataException("Invalid Dvergr payment request.");
        return request;
    }

    /// <summary>
    /// Matches only when the actor's last result carries this request's id, so a resent request
    /// gets the stored answer, and any other id gets false.
    /// </summary>
    internal bool TryGetReceipt(long actor, Request request, out Result result) =>
        receipts.TryGetValue(actor, out result) && result.Id == request.Id;

    internal bool TryGetInvestment(Guid site, out Investment investment) => investments.TryGetValue(site, out investment);

    // A player's requests follow one another: each names the last one settled as its prior.
    internal bool IsNext(long actor, Request request) => !receipts.TryGetValue(actor, out Result last) || last.Id == request.Prior;

    /// <summary>
    /// Only builds the snapshot; the caller stores it by passing an Investment to Commit.
    /// </summary>
    internal Build RecordPlacement(ZDO site, bool paid) => new(site.GetPrefab(), site.GetPosition(), site.m_uid, paid);

    internal ZDO FindSite(Guid site, int prefab, Vector3 position, ZDOID networkId)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(networkId);
        // Falls back to the network id recorded for the site when the requested one resolves to
        // nothing.
        if (zdo == null && investments.TryGetValue(site, out Investment known) && known.Build is { } build) zdo = ZDOMan.instance.GetZDO(build.NetworkId);
        // A ZDO whose prefab or site id differs is treated as not found and gives null.
        return zdo != null && zdo.GetPrefab() == prefab && DvergrBuildInvestment.SiteId(zdo) == site ? zdo : null;
    }

    internal void Commit(long actor, Guid site, Result result, Investment? post)
    {
        receipts[actor] = result;
        if (post != null) investments[site] = post.Value;
        // Saves on every commit, so the file matches memory after each settled request.
        Save();
    }

    // Lays the ledger's figures onto every site it can find.
    internal void Reconcile()
    {
        // Entries without a Build are skipped, and sites that cannot be found reach Project as
        // null and are ignored.
        foreach (var (id, investment) in investments)
            if (investment.Build is { } build) Project(FindSite(id, build.Prefab, build.Position, build.NetworkId), id, investment);
    }

    internal static void Project(ZDO site, Guid id, Investment investment)
    {
        // Checks the id again because a caller may pass any ZDO.
        if (site == null || DvergrBuildInvestment.SiteId(site) != id) return;
        // Writes only what differs, so a site that already matches is left unchanged.
        if (investment.PlacementCoins != null && !DvergrBuildInvestment.SamePlacement(site, investment.PlacementCoins)) DvergrBuildInvestment.SetPlacement(site, investment.PlacementCoins);
        if (!DvergrBuildInvestment.SameUpgrades(site, investment.Paid)) DvergrBuildInvestment.SetUpgrades(site, investment.Paid);
        if (!investment.Removed) return;
        // A removed site has had its coins back: it reads as refunded and leaves the world.
        if (!DvergrBuildInvestment.IsRefunded(site)) DvergrBuildInvestment.SetRefunded(site);
        // Takes ownership first so this peer can destroy the ZDO.
        if (!site.IsOwner()) site.SetOwner(ZDOMan.GetSessionID());
        GameObject instance = ZNetScene.instance.FindInstance(site.m_uid);
        // A loaded object is destroyed through ZNetScene; without one, only the bare ZDO is
        // destroyed.
        if (instance) ZNetScene.instance.Destroy(instance); else ZDOMan.instance.DestroyZDO(site);
    }

    private void Load(ZPackage package)
    {
        // Only format 1 is read, the same number that Save writes.
        if (package.ReadInt() != 1) throw new InvalidDataException("Unknown Dvergr ledger format.");
        for (int count = package.ReadInt(); count > 0; count--) receipts[package.ReadLong()] = Result.Read(package);
        for (int count = package.ReadInt(); count > 0; count--)
        {
            Guid site = new(package.ReadByteArray());
            bool removed = package.ReadBool(); byte[] paid = package.ReadByteArray(); byte[] placement = package.ReadBool() ? package.ReadByteArray() : null;
            // Placement coins and Build each follow a bool that says whether they are present, as
            // Save writes them.
            Build? build = package.ReadBool() ? new Build(package.ReadInt(), package.ReadVector3(), package.ReadZDOID(), package.ReadBool()) : null;
            investments[site] = new Investment(removed, paid, placement, build);
        }
    }

    // Written to a temporary file and swapped in, so a failed save leaves the old ledger readable.
    private void Save()
    {
        var package = new ZPackage();
        package.Write(1);
        package.Write(receipts.Count);
        foreach (var (actor, result) in receipts) { package.Write(actor); result.Write(package); }
        package.Write(investments.Count);
        foreach (var (site, investment) in investments)
        {
            package.Write(site.ToByteArray()); package.Write(investment.Removed); package.Write(investment.Paid);
            package.Write(investment.PlacementCoins != null); if (investment.PlacementCoins != null) package.Write(investment.PlacementCoins);
            package.Write(investment.Build != null);
            if (investment.Build is { } build) { package.Write(build.Prefab); package.Write(build.Position); package.Write(build.NetworkId); package.Write(build.Paid); }
        }
        // Creates the folder in case no save has been made yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp";
        File.WriteAllBytes(temporary, package.GetArray());
        SaveFileCheckpoint.Replace(temporary, path);
    }
}
