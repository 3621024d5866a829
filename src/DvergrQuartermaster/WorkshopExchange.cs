/*
 * Runs coin payments for helper stations as a two-step exchange. The client writes each request
 * into the character's custom data as a pending entry and saves the character before sending it.
 * The server checks the request against a per-world ledger and answers with a result. On a remote
 * client the request and result travel over the two registered RPCs; when the local game is the
 * server, Send calls Execute directly. Complete returns any refund, stores the result id as
 * settled and drops the pending entry, and until then every new action is refused while Tick keeps
 * resending the entry.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DvergrQuartermaster;

internal static class WorkshopExchange
{
    /// <summary>
    /// Registers one handler per connection. The server takes requests from every peer, and a
    /// client takes receipts from its peers. Each lambda captures its peer, so the sender is known
    /// from the connection itself.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class RegisterWorkshopRpc
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer())
            {
                peer.m_rpc.Register<ZPackage>(PurchaseRpc, (_, package) => WorkshopExchange.ProcessRequest(__instance, peer, package));
            }
            else
            {
                peer.m_rpc.Register<ZPackage>(ReceiptRpc, (_, package) => WorkshopExchange.ProcessReceipt(__instance, peer, package));
            }
        }
    }

    /// <summary>
    /// Both ends register and invoke these names, so the server and client must agree on them.
    /// </summary>
    private const string PurchaseRpc = "Solrenia_DvergrWorkshopPurchase_1", ReceiptRpc = "Solrenia_DvergrWorkshopReceipt_1";
    /// <summary>
    /// Upgrade cost in coins. The server also divides an upgrade total by it to count levels, so
    /// 750 paid coins count as 3 levels.
    /// </summary>
    private const int Price = 250;
    /// <summary>
    /// The ledger is cached against the ZoneSystem instance it was built for; GetLedger rebuilds it
    /// when that instance changes.
    /// </summary>
    private static ZoneSystem ledgerWorld; private static WorkshopLedger ledger;
    /// <summary>
    /// Deadlines in unscaled seconds that throttle resends, ledger reconciles, on-screen notices
    /// and log warnings.
    /// </summary>
    private static float nextAttempt, nextProjection, nextNotice, nextWarning;
    /// <summary>
    /// Per-actor grace window keyed by request id. It lets the server hold back a request whose
    /// site is not yet visible instead of settling it at once.
    /// </summary>
    private static readonly Dictionary<long, (Guid Id, float Deadline)> WaitingForSite = new();
    /// <summary>
    /// Both keys include the world uid, so each world keeps its own pending and settled records on
    /// the same character.
    /// </summary>
    private static string Pending(long world) => $"solrenia.dvergrquartermaster.workshop/{world}/pending";
    private static string Settled(long world) => $"solrenia.dvergrquartermaster.workshop/{world}/settled";

    internal static void BeginUpgrade(Player player, ZNetView view) { if (CanTouch(player, view)) Begin(player, view.GetZDO(), WorkshopLedger.Action.Upgrade); }
    internal static void BeginRemove(Player player, ZNetView view)
    {
        if (!CanTouch(player, view)) return;
        ZDO site = view.GetZDO();
        // The server checks HasStoredItems again, but refusing here avoids sending a request it
        // would turn down.
        if (DvergrBuildInvestment.HasStoredItems(site) || (view.TryGetComponent(out Container container) && container.GetInventory().NrOfItems() != 0)) { Tell(player, "Empty the camp cache before dismantling it."); return; }
        // Works out the refund the server would compute. Return is called here with false, unlike
        // the true in Complete, and a failure stops the removal before anything is saved or sent.
        Dictionary<byte, int> refunds = DvergrBuildInvestment.Read(DvergrBuildInvestment.Refund(site, view.GetComponent<Piece>(), DvergrBuildInvestment.GetUpgrades(site), Array.Empty<byte>()));
        if (refunds.Count > 0 && !TradeCoins.Return(player.GetInventory(), refunds, false))
        {
            Tell(player, "Make room for the refunded Coins before dismantling this piece.");
            return;
        }
        Begin(player, site, WorkshopLedger.Action.Remove);
    }
    internal static bool BeginPlace(Player player, ZDO site, byte[] coins) => Begin(player, site, WorkshopLedger.Action.Place, coins);
    internal static bool CanPlace(Player player)
    {
        if (!Usable()) return false;
        // An existing pending entry blocks placement and also triggers a resend, so the stuck
        // transaction moves forward.
        if (player.m_customData.ContainsKey(Pending(ZNet.instance.GetWorldUID()))) { Tell(player, "Your last Dvergr transaction is still pending."); Send(player); return false; }
        if (CharacterSaveCheckpoint.CanSaveCharacter(false)) return true;
        Tell(player, "A writable character save is required to pay for a Dvergr."); return false;
    }
    private static bool CanTouch(Player player, ZNetView view)
    {
        // Only the local, living, non-teleporting player with ward access at the piece may act on
        // it.
        if (!Usable() || !view || !view.IsValid() || !player || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() || !PrivateArea.CheckAccess(view.transform.position)) return false;
        // A piece whose placement is still unpaid accepts no upgrade or removal.
        if (!DvergrBuildInvestment.IsPlacementPending(view.GetZDO())) return true;
        Tell(player, "This Dvergr is waiting for its placement payment."); return false;
    }
    /// <summary>
    /// The last settled id becomes the request's prior id, which the ledger's IsNext presumably
    /// checks to keep one character's requests in order. An unreadable settled value aborts rather
    /// than restarting the chain.
    /// </summary>
    private static bool Begin(Player player, ZDO site, WorkshopLedger.Action type, byte[] placement = null)
    {
        long world = ZNet.instance.GetWorldUID();
        if (player.m_customData.ContainsKey(Pending(world))) { Tell(player, "Your last Dvergr transaction is still pending."); Send(player); return false; }
        Guid prior = Guid.Empty; if (player.m_customData.TryGetValue(Settled(world), out string settledId) && !Guid.TryParseExact(settledId, "N", out prior)) { Tell(player, "The character's Dvergr payment records could not be read."); return false; }
        byte[] coins = placement ?? DvergrBuildInvestment.NoPayment;
        Guid id = Guid.NewGuid();
        // Starts as Pending, so an exception inside the save leaves it not Ready, and the
        // transaction is reported as not started.
        var saved = SharedVaultLink.ReceiptSave.Pending;
        try
        {
            saved = SharedVaultLink.SaveReceivedItems(player,
                () =>
                {
                    // Only upgrades take coins here. Placement coins arrive as an argument, and
                    // removals carry NoPayment, which the server requires to read back as empty.
                    if (type != WorkshopLedger.Action.Upgrade) return true;
                    if (!TradeCoins.Debit(player.GetInventory(), Price, Game.m_worldLevel, out var paid)) return false;
                    // The coins Debit reports become the request's payment. The server accepts an
                    // upgrade only if they sum exactly to Price.
                    coins = DvergrBuildInvestment.Write(paid);
                    return true;
                },
                () =>
                {
                    // PaidLevels is taken from the site now. If another upgrade lands first, the
                    // server's level count no longer matches and the coins are refunded.
                    var pending = new WorkshopLedger.Request(site, prior, id, type, DvergrBuildInvestment.UpgradeCount(site), coins);
                    player.m_customData.Add(Pending(world), Convert.ToBase64String(WorkshopLedger.Encode(pending)));
                },
                false);
        }
        catch (Exception error) { Debug.LogWarning($"[Dvergr Banker] Could not save the Dvergr purchase: {error.Message}"); }
        if (saved != SharedVaultLink.ReceiptSave.Ready) { Tell(player, saved == SharedVaultLink.ReceiptSave.NoRoom ? $"You need {Price} Coins to upgrade." : "Your character could not be saved. The Dvergr transaction did not start."); return false; }
        QuartermasterPlugin.NotifyInventoryChanged(player.GetInventory()); Send(player); return true;
    }
    internal static void Tick()
    {
        if (!Usable()) return; float now = Time.unscaledTime;
        // Only the server reconciles, at most every two seconds, and a failure is logged without
        // stopping the client part of the tick.
        if (ZNet.instance.IsServer() && now >= nextProjection) { nextProjection = now + 2; try { GetLedger().Reconcile(); } catch (Exception e) { Warn(e); } }
        Player player = Player.m_localPlayer;
        // Resends wait until the player is alive and not teleporting or in a cutscene.
        if (player && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() && now >= nextAttempt && player.m_customData.ContainsKey(Pending(ZNet.instance.GetWorldUID()))) Send(player);
    }
    /// <summary>
    /// A world uid of 0 counts as no world loaded.
    /// </summary>
    private static bool Usable() => ZNet.instance && ZNet.instance.GetWorld() is { m_uid: not 0 } && ZDOMan.instance != null && ZNetScene.instance && ZoneSystem.instance;
    /// <summary>
    /// Clearing the grace windows on a world change keeps one world's waiting requests from
    /// delaying the next.
    /// </summary>
    private static WorkshopLedger GetLedger() { if (ledger == null || ledgerWorld != ZoneSystem.instance) { ledger = new WorkshopLedger(ZNet.instance.GetWorldUID()); ledgerWorld = ZoneSystem.instance; WaitingForSite.Clear(); } return ledger; }
    private static void Send(Player player)
    {
        // The next attempt is scheduled before trying, so a throwing attempt also waits two
        // seconds.
        nextAttempt = Time.unscaledTime + 2; ZNet net = ZNet.instance;
        try
        {
            if (!TryPending(player, net.GetWorldUID(), out WorkshopLedger.Request pending)) return;
            // A null result from Execute leaves the pending entry in place for the next retry.
            if (net.IsServer()) { WorkshopLedger.Result? result = Execute(player.GetPlayerID(), player.transform.position, pending); if (result != null) Complete(player, net.GetWorldUID(), result.Value); else PendingNotice(player, "Dvergr transaction pending. Return to the Dvergr or check your save files."); }
            else { ZNetPeer peer = net.GetServerPeer(); if (peer != null && peer.IsReady()) peer.m_rpc.Invoke(PurchaseRpc, new ZPackage(WorkshopLedger.Encode(pending))); }
        }
        catch (Exception error) { Warn(error); PendingNotice(player, "Dvergr transaction pending. It will retry when saving is available."); }
    }
    private static bool TryPending(Player player, long world, out WorkshopLedger.Request request)
    {
        request = default; if (!player.m_customData.TryGetValue(Pending(world), out string value)) return false;
        // Oversized values throw before decoding; the callers' catch blocks turn that into a
        // warning and a retry.
        if (value.Length > 2048) throw new InvalidDataException("Invalid Dvergr character payment.");
        request = WorkshopLedger.Decode(new ZPackage(value)); return true;
    }
    private static WorkshopLedger.Result? Execute(long actor, Vector3 position, WorkshopLedger.Request request)
    {
        WorkshopLedger book = GetLedger();
        // A request the ledger already answered gets the same result again, and its investment is
        // projected onto the site again. That way a resend after a lost receipt neither charges
        // nor refunds twice.
        if (book.TryGetReceipt(actor, request, out WorkshopLedger.Result saved))
        {
            if (book.TryGetInvestment(request.Site, out WorkshopLedger.Investment projected))
                WorkshopLedger.Project(book.FindSite(request.Site, request.Prefab, request.Position, request.NetworkId), request.Site, projected);
            return saved;
        }
        var paid = DvergrBuildInvestment.Read(request.Coins); int paidCoins = paid.Values.Sum();
        // Requests that are out of order or badly shaped get no answer at all. For example, an
        // upgrade paying 200 instead of 250 returns null, so the client keeps its pending entry.
        if (!book.IsNext(actor, request) || (request.Type == WorkshopLedger.Action.Upgrade && paidCoins != Price) || (request.Type == WorkshopLedger.Action.Remove && paid.Count != 0) || (request.Type == WorkshopLedger.Action.Place && paidCoins <= 0)) return null;
        ZDO site = book.FindSite(request.Site, request.Prefab, request.Position, request.NetworkId); var prefab = site == null ? null : ZNetScene.instance.GetPrefab(site.GetPrefab());
        // The default answer is Returned with the request's own coins, so any check that fails
        // below refunds the full payment.
        bool recorded = book.TryGetInvestment(request.Site, out WorkshopLedger.Investment record); WorkshopLedger.Investment? post = null; WorkshopLedger.Result result = new(request.Id, WorkshopLedger.Outcome.Returned, request.Coins);
        bool owned = prefab && prefab.TryGetComponent(out DvergrBuildInvestment _) && !record.Removed && !DvergrBuildInvestment.IsRefunded(site);
        // A missing prefab, or a new placement not yet marked pending, is held back for eight
        // seconds, because the site may not have synced yet. After that the request settles as
        // Returned.
        if (!record.Removed && (!prefab || (request.Type == WorkshopLedger.Action.Place && !recorded && !DvergrBuildInvestment.IsPlacementPending(site))))
        {
            if (!WaitingForSite.TryGetValue(actor, out var wait) || wait.Id != request.Id) WaitingForSite[actor] = wait = (request.Id, Time.unscaledTime + 8);
            if (Time.unscaledTime < wait.Deadline) return null;
        }
        WaitingForSite.Remove(actor);
        if (request.Type == WorkshopLedger.Action.Place)
        {
            // A placement counts only once, by its creator, while the site is still marked
            // pending.
            if (!recorded && prefab && prefab.TryGetComponent(out DvergrBuildInvestment build) && DvergrBuildInvestment.IsPlacementPending(site) && site.GetLong(ZDOVars.s_creator, 0L) == actor)
            {
                // The paid coins must equal the piece's single recipe entry, and the boss
                // requirement must be met.
                var piece = prefab.GetComponent<Piece>(); bool valid = piece.m_resources.Length == 1 && piece.m_resources[0].m_amount == paidCoins && build.BossDefeated;
                bool unlocked = !prefab.TryGetComponent(out DvergrDefense defense) || defense.IsUnlocked;
                // A rejected placement is still recorded, but marked removed, and the coins go
                // back through the default Returned result.
                if (valid && unlocked) { post = new(false, DvergrBuildInvestment.NoPayment, request.Coins, book.RecordPlacement(site, true)); result = new(request.Id, WorkshopLedger.Outcome.Placed, DvergrBuildInvestment.NoPayment); }
                else post = new(true, DvergrBuildInvestment.NoPayment, null, book.RecordPlacement(site, false));
            }
        }
        else if (owned && !DvergrBuildInvestment.IsPlacementPending(site) && Vector3.Distance(position, site.GetPosition()) <= 5f)
        {
            // Ledger figures take precedence over values stored on the site.
            var upgrades = recorded ? record.Paid : DvergrBuildInvestment.GetUpgrades(site); var build = record.Build ?? book.RecordPlacement(site, false);
            if (request.Type == WorkshopLedger.Action.Remove && !prefab.TryGetComponent(out NomadLongship _) && !DvergrBuildInvestment.HasStoredItems(site))
            {
                if (!DvergrEscort.IsMobile(site.GetPrefab()) || site.GetLong(ZDOVars.s_creator, 0L) == actor)
                {
                    // The refund includes the placement coins only when the ledger holds a record
                    // of them.
                    result = new(request.Id, WorkshopLedger.Outcome.Removed, DvergrBuildInvestment.Refund(site, prefab.GetComponent<Piece>(), upgrades, record.PlacementCoins ?? Array.Empty<byte>()));
                    post = new(true, DvergrBuildInvestment.NoPayment, null, build);
                }
            }
            else if (request.Type == WorkshopLedger.Action.Upgrade && prefab.TryGetComponent(out DvergrCrafting crafting))
            {
                // Upgrade coins are turned into levels, for example 500 coins give 2 levels. If
                // the station is not loaded, the maximum-level check on the live station is
                // skipped.
                var upgraded = DvergrBuildInvestment.Read(upgrades); int levels = upgraded.Values.Sum() / Price; var sited = ZNetScene.instance.FindInstance(site.m_uid); bool belowMaximum = !sited || !sited.TryGetComponent(out CraftingStation station) || station.GetLevel(true) < crafting.MaximumLevel;
                // With MaximumLevel 4, upgrades are accepted from 0, 1 or 2 paid levels.
                if (levels == request.PaidLevels && levels < crafting.MaximumLevel - 1 && belowMaximum)
                {
                    DvergrBuildInvestment.Merge(upgraded, paid); post = new(false, DvergrBuildInvestment.Write(upgraded), record.PlacementCoins, build);
                    result = new(request.Id, WorkshopLedger.Outcome.Upgraded, DvergrBuildInvestment.NoPayment);
                }
            }
        }
        // The result is committed before anything becomes visible, so a replay through
        // TryGetReceipt matches what happened.
        book.Commit(actor, request.Site, result, post);
        if (result.Status == WorkshopLedger.Outcome.Removed)
        {
            var removed = ZNetScene.instance.FindInstance(site.m_uid);
            if (removed != null && removed.TryGetComponent<WearNTear>(out var wear)) wear.m_destroyedEffect.Create(removed.transform.position, removed.transform.rotation);
        }
        if (post != null) WorkshopLedger.Project(site, request.Site, post.Value);
        return result;
    }
    private static void Complete(Player player, long world, WorkshopLedger.Result result)
    {
        // Receipts that do not match the current pending id are ignored.
        if (!TryPending(player, world, out WorkshopLedger.Request request) || result.Id != request.Id) return;
        var refund = DvergrBuildInvestment.Read(result.Coins);
        // The refund and the move from pending to settled are saved together. If saving fails, the
        // pending entry stays, and the next resend gets the same stored receipt back.
        var saved = SharedVaultLink.SaveReceivedItems(player,
            () => refund.Count == 0 || TradeCoins.Return(player.GetInventory(), refund, true),
            () => { player.m_customData[Settled(world)] = result.Id.ToString("N"); player.m_customData.Remove(Pending(world)); },
            false);
        if (saved != SharedVaultLink.ReceiptSave.Ready) { PendingNotice(player, saved == SharedVaultLink.ReceiptSave.NoRoom ? "Make room to collect your Dvergr Coins." : "Dvergr transaction pending. It will retry when saving is available."); return; }
        QuartermasterPlugin.NotifyInventoryChanged(player.GetInventory());
        if (result.Status == WorkshopLedger.Outcome.Upgraded)
        {
            Tell(player, "Dvergr crafting level upgraded.");
            GameObject instance = ZNetScene.instance.FindInstance(request.NetworkId);
            if (instance && instance.TryGetComponent(out DvergrCrafting station) && Vector3.Distance(player.transform.position, instance.transform.position) <= 5f) station.PlayVoice();
        }
        else
        {
            // A successful placement carries no refund and shows no message. A Returned result
            // without coins, such as a rejected removal, reports the Dvergr as unavailable.
            if (refund.Count > 0) { Tell(player, $"Returned {refund.Values.Sum()} Coins."); return; }
            if (result.Status == WorkshopLedger.Outcome.Returned) Tell(player, "This Dvergr is unavailable.");
        }
    }
    private static void Tell(Player player, string message) => player.Message(MessageHud.MessageType.Center, message);
    private static void PendingNotice(Player player, string message) { if (Time.unscaledTime < nextNotice) return; nextNotice = Time.unscaledTime + 5; Tell(player, message); }
    private static void Warn(Exception error) { if (Time.unscaledTime < nextWarning) return; nextWarning = Time.unscaledTime + 8; Debug.LogWarning($"[Dvergr Banker] Dvergr transaction pending: {error.Message}"); }
    private static void ProcessRequest(ZNet net, ZNetPeer peer, ZPackage package)
    {
        // Derive the actor from the connection, never from the client-supplied package.
        int packageSize = package?.Size() ?? -1;
        // The size bounds reject a package before it is decoded.
        if (net != ZNet.instance || !Usable() || !net.IsServer() || !peer.IsReady() || packageSize is < 97 or > 1500 ||
            !SharedVaultLink.TryGetPlayer(peer, out long actor, out ZDO player)) return;
        try
        {
            WorkshopLedger.Request request = WorkshopLedger.Decode(package);
            WorkshopLedger.Result? transaction = Execute(actor, player.GetPosition(), request);
            // Requests that are held back get no reply; the client's two-second resends keep
            // asking.
            if (transaction == null) return;
            var reply = new ZPackage();
            // The world uid comes first so the client can reject a receipt meant for another
            // world.
            reply.Write(net.GetWorldUID());
            transaction.Value.Write(reply);
            peer.m_rpc.Invoke(ReceiptRpc, reply);
        }
        catch (Exception error) { Warn(error); }
    }
    private static void ProcessReceipt(ZNet net, ZNetPeer peer, ZPackage package)
    {
        int packageSize = package?.Size() ?? -1;
        // Receipts are accepted only from the server peer and only while a local player exists.
        if (net != ZNet.instance || net.IsServer() || peer != net.GetServerPeer() || !Player.m_localPlayer ||
            packageSize is < 33 or > 1400) return;
        try
        {
            long world = package.ReadLong();
            WorkshopLedger.Result result = WorkshopLedger.Result.Read(package);
            // The package must be read to its end, so trailing bytes cause the whole receipt to be
            // dropped.
            if (world == net.GetWorldUID() && package.GetPos() == package.Size()) Complete(Player.m_localPlayer, world, result);
        }
        catch (Exception error) { Warn(error); }
    }
}
