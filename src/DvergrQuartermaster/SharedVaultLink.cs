/*
 * Carries shared-vault traffic over routed RPCs registered once per ZRoutedRpc instance. A client
 * builds each request from the banker's ZDOID and a page number and sends it to the server peer;
 * every host answer carries one page snapshot plus flags, which ClientPage decodes into Snapshot,
 * SnapshotPage, SnapshotTier and a digest of the page bytes. Withdrawals and moves quote that
 * digest back to the host. Deposits take items out of the bag first and keep a giveBack action
 * that restores them if the host reports an outcome other than Accepted. Harmony prefixes turn
 * drags, moves and take-all involving Snapshot into requests rather than local edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster;

// Client side of the shared vault: a non-host player asks the host by routed RPC, and the host
// answers through QuartermasterPlugin's host entry points.
internal static class SharedVaultLink
{
    /// <summary>
    /// NoRoom: the change was refused. Pending: the change was made but the save failed and was
    /// rolled back. Ready: saved.
    /// </summary>
    internal enum ReceiptSave { Pending, Ready, NoRoom }
    const string OpenRpc = "Solrenia_DQ_BankOpen", PageRpc = "Solrenia_DQ_BankPage",
        DepositRpc = "Solrenia_DQ_BankDeposit", WithdrawRpc = "Solrenia_DQ_BankWithdraw",
        AckRpc = "Solrenia_DQ_BankAck",
        MoveRpc = "Solrenia_DQ_BankMove", FindRpc = "Solrenia_DQ_BankFind", CloseRpc = "Solrenia_DQ_BankClose";
    /// <summary>
    /// Unscaled time until which a remote client counts as using the bank.
    /// </summary>
    static float remoteUntil;
    /// <summary>
    /// The instance the handlers were registered on; a new ZRoutedRpc gets them registered again.
    /// </summary>
    static ZRoutedRpc registered;
    /// <summary>
    /// Banker last opened remotely; requests take its ZDOID.
    /// </summary>
    static QuartermasterPiece piece;
    /// <summary>
    /// Digest of the last page bytes received, sent back with withdrawals and moves.
    /// </summary>
    static byte[] digest;
    static bool quote;
    /// <summary>
    /// Last deposit sequence the host reported; each Deposit sends one more than it.
    /// </summary>
    static long sequence;
    /// <summary>
    /// Restores whatever the last deposit took from the bag; run on refusal, cleared by any
    /// reported outcome.
    /// </summary>
    static Action giveBack;
    internal static Inventory Snapshot { get; private set; }
    internal static int SnapshotPage { get; private set; }
    internal static int SnapshotTier { get; private set; }

    static void Register()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc == null || rpc == registered) return;
        registered = rpc;
        rpc.Register<ZPackage>(OpenRpc, (s, p) => Host(s, p, HostOpen));
        rpc.Register<ZPackage>(DepositRpc, (s, p) => Host(s, p, HostDeposit));
        rpc.Register<ZPackage>(WithdrawRpc, (s, p) => Host(s, p, HostWithdraw));
        // The acknowledgment and close handlers return null, so the host sends no page back for
        // them.
        rpc.Register<ZPackage>(AckRpc, (s, p) => Host(s, p, (o, q, _) => { QuartermasterPlugin.AcknowledgeWithdrawal(o, new Guid(q.ReadString())); return null; }));
        rpc.Register<ZPackage>(MoveRpc, (s, p) => Host(s, p, HostMove));
        rpc.Register<ZPackage>(FindRpc, (s, p) => Host(s, p, HostFind));
        // Clearing remoteUntil gives the bank back to the host at once.
        rpc.Register<ZPackage>(CloseRpc, (s, p) => Host(s, p, (o, q, _) => { remoteUntil = 0f; return null; }));
        // Page answers go straight to ClientPage with no sender check.
        rpc.Register<ZPackage>(PageRpc, (_, p) => ClientPage(p));
    }

    static void Send(string method, ZPackage package)
    {
        Register();
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), method, package);
    }

    // Host: every request starts with the banker's ZDOID and the page; the answer is the page.
    static void Host(long sender, ZPackage request, Func<string, ZPackage, int, ZPackage> handle)
    {
        // The request is dropped without reply unless this world is authoritative, the sender is a
        // known peer with a player ZDO carrying a playerID, and that player is within 5 m of the
        // bank ZDO.
        var peer = ZNet.instance ? ZNet.instance.GetPeer(sender) : null;
        if (!QuartermasterPlugin.CanUseAuthoritativeWorld() || peer == null ||
            !TryGetPlayer(peer, out long id, out ZDO player)) return;
        try
        {
            ZDOID bank = request.ReadZDOID();
            int page = request.ReadInt();
            if (!NearQuartermaster(bank, player)) return;
            // A client using the bank keeps the host out of it for 30 s after its last request.
            remoteUntil = Time.unscaledTime + 30f;
            // owner is the sender's playerID as text; a null reply sends nothing.
            var reply = handle(id.ToString(), request, page);
            if (reply != null) ZRoutedRpc.instance.InvokeRoutedRPC(sender, PageRpc, reply);
        }
        catch (Exception error) { Debug.LogWarning("[Dvergr Banker] " + error.Message); }
    }

    // Page bytes, full, quote, search miss step (0 if none), deposit outcome (-1 if none) and the
    // owner's last deposit sequence.
    static ZPackage PageReply(string owner, int page, bool quoteUpgrade, int miss = 0, int outcome = -1)
    {
        var reply = new ZPackage();
        reply.Write(QuartermasterPlugin.CreateBankPageSnapshot(page, out bool full));
        reply.Write(full);
        reply.Write(quoteUpgrade);
        reply.Write(miss);
        reply.Write(outcome);
        reply.Write(QuartermasterPlugin.LastDepositSequence(owner));
        return reply;
    }

    static ZPackage HostOpen(string owner, ZPackage request, int page) =>
        PageReply(owner, page, request.ReadBool());

    static ZPackage HostDeposit(string owner, ZPackage request, int page)
    {
        // The read order must match what Deposit writes: sequence, id, upgrade flag, payload.
        long seq = request.ReadLong();
        var id = new Guid(request.ReadString());
        bool upgrade = request.ReadBool();
        // An unreadable payload gets no reply, so the client's giveBack stays set.
        if (!VaultBatch.TryReadPayload(request, out byte[] payload, out bool batch)) return null;
        var outcome = QuartermasterPlugin.CommitSharedDeposit(owner, seq, id, payload, batch, page, upgrade);
        return PageReply(owner, page, false, 0, (int)outcome);
    }

    static ZPackage HostWithdraw(string owner, ZPackage request, int page)
    {
        byte[] expected = request.ReadByteArray();
        int count = request.ReadInt();
        var wanted = new (Vector2i Slot, int Quantity)[count];
        for (int i = 0; i < count; i++) wanted[i] = (request.ReadVector2i(), request.ReadInt());
        // An existing pending withdrawal for the owner is answered again; only when none exists is
        // a new one reserved, single or bulk by count.
        var receipt = QuartermasterPlugin.GetPendingWithdrawal(owner) ?? (count == 1
            ? QuartermasterPlugin.ReserveWithdrawal(owner, expected, wanted[0].Slot, wanted[0].Quantity, page)
            : QuartermasterPlugin.ReserveBulkWithdrawal(owner, expected, wanted, page));
        // Without a receipt the reply ends after the fixed fields, so ClientPage finds no extra
        // bytes.
        if (receipt == null) return PageReply(owner, page, false);
        var reply = PageReply(owner, page, false);
        reply.Write(receipt.Id.ToString());
        reply.Write(receipt.Batch);
        reply.Write(receipt.Item);
        return reply;
    }

    static ZPackage HostMove(string owner, ZPackage request, int page)
    {
        QuartermasterPlugin.RearrangeVault(request.ReadByteArray(), request.ReadVector2i(),
            request.ReadVector2i(), request.ReadInt(), page);
        return PageReply(owner, page, false);
    }

    static ZPackage HostFind(string owner, ZPackage request, int page)
    {
        // An unreadable or null search gets no reply.
        if (!BankPageSearch.TryRead(request, out var search) || search == null) return null;
        int found = QuartermasterPlugin.FindSharedBankPage(page, search);
        // If the search stays on the starting page, its direction goes out as the miss value so
        // the client shows the notice; a found page goes out with miss 0.
        return PageReply(owner, found, false, found == page ? search.Direction : 0);
    }

    static ZPackage Request(int page)
    {
        var package = new ZPackage();
        package.Write(piece.BankView.GetZDO().m_uid);
        package.Write(page);
        return package;
    }

    internal static bool Request(QuartermasterPiece bank, bool quoteUpgrade)
    {
        ZNetView view = bank ? bank.BankView : null;
        if (ZRoutedRpc.instance == null || !view || !view.IsValid()) return false;
        // Reopening the same banker while a snapshot is held returns to the page on screen; a
        // different banker starts at page 0.
        int page = piece == bank && Snapshot != null ? SnapshotPage : 0;
        piece = bank;
        var package = Request(page);
        package.Write(quoteUpgrade);
        Send(OpenRpc, package);
        return true;
    }

    // Client: a page answer, optionally followed by a withdrawal receipt.
    static void ClientPage(ZPackage reply)
    {
        // Ignored with no banker, or on the server itself.
        if (!piece || ZNet.instance.IsServer()) return;
        byte[] data = reply.ReadByteArray();
        bool full = reply.ReadBool();
        quote = reply.ReadBool();
        int miss = reply.ReadInt();
        int outcome = reply.ReadInt();
        sequence = reply.ReadLong();
        // A deposit the host did not take goes back to the bag.
        if (outcome >= 0 && (VaultTransferOutcome)outcome != VaultTransferOutcome.Accepted) giveBack?.Invoke();
        // Any reported outcome clears giveBack, so a later reply cannot run it again.
        if (outcome >= 0) giveBack = null;
        Snapshot = QuartermasterPlugin.DecodeBankPage(data, out int tier, out int page);
        SnapshotTier = tier;
        SnapshotPage = page;
        // Hashed from the page bytes exactly as received.
        digest = SharedVaultReceipt.Digest(data);
        // Bytes left after the fixed fields mean a withdrawal receipt follows.
        if (reply.GetPos() < reply.Size()) Receive(reply);
        if (miss != 0) QuartermasterSearch.ShowPageSearchMiss(miss);
        QuartermasterPlugin.OpenSharedVault(piece);
        if (quote || full) OfferUpgrade(full);
    }

    /// <summary>
    /// The items are staged into the bag and applied only if every stack fits completely; the
    /// character is then saved, and only a Ready save sends the acknowledgment with the receipt id.
    /// On NoRoom or a failed save nothing is sent, the host's pending withdrawal stays, and
    /// HostWithdraw answers it again on the next request.
    /// </summary>
    static void Receive(ZPackage reply)
    {
        var id = new Guid(reply.ReadString());
        bool batch = reply.ReadBool();
        byte[] payload = reply.ReadByteArray();
        var items = batch ? VaultBatch.ReadItems(payload)
            : new List<ItemDrop.ItemData> { QuartermasterPlugin.ReadTransferredItem(payload) };
        Player player = Player.m_localPlayer;
        // One unreadable item drops the whole receipt.
        if (items == null || items.Contains(null) || !player) return;
        var saved = SaveReceivedItems(player, () =>
        {
            var plan = new VaultInventoryPlan(player.GetInventory());
            if (items.Any(item => plan.Stage(item, item.m_stack, null) != item.m_stack)) return false;
            plan.Apply();
            return true;
        }, null, true);
        if (saved != ReceiptSave.Ready) return;
        var ack = Request(SnapshotPage);
        ack.Write(id.ToString());
        Send(AckRpc, ack);
    }

    static void OfferUpgrade(bool full)
    {
        Player player = Player.m_localPlayer;
        // The tier is captured when the quote is shown and sent with the payment.
        int quoted = SnapshotTier;
        QuartermasterPlugin.ShowUpgradeQuote(piece, player, QuartermasterPlugin.UpgradeCost, () =>
        {
            var inventory = player.GetInventory();
            if (inventory.CountItems("$item_coins") < QuartermasterPlugin.UpgradeCost)
            {
                player.Message(MessageHud.MessageType.Center, $"You need {QuartermasterPlugin.UpgradeCost} coins to upgrade.");
                return;
            }
            // Coins leave the bag before the request; giveBack adds them back if the host refuses.
            inventory.RemoveItem("$item_coins", QuartermasterPlugin.UpgradeCost);
            giveBack = () => inventory.AddItem("Coins", QuartermasterPlugin.UpgradeCost, 1, 0, 0, "");
            Deposit(BankUpgradePayment.Write(quoted, new Dictionary<byte, int> { [0] = QuartermasterPlugin.UpgradeCost }), false, true);
        }, full);
    }

    static void Deposit(byte[] payload, bool batch, bool upgrade)
    {
        // Each deposit carries the next sequence number and a fresh Guid id.
        var package = Request(SnapshotPage);
        package.Write(++sequence);
        package.Write(Guid.NewGuid().ToString());
        package.Write(upgrade);
        VaultBatch.WritePayload(package, payload, batch);
        Send(DepositRpc, package);
    }

    static void Withdraw((Vector2i Slot, int Quantity)[] wanted)
    {
        var package = Request(SnapshotPage);
        package.Write(digest);
        package.Write(wanted.Length);
        foreach (var (slot, quantity) in wanted) { package.Write(slot); package.Write(quantity); }
        Send(WithdrawRpc, package);
    }

    /// <summary>
    /// An open request with no upgrade quote.
    /// </summary>
    internal static void TurnBankPage(int page) => Send(OpenRpc, WithOpen(Request(page)));

    static ZPackage WithOpen(ZPackage package) { package.Write(false); return package; }

    internal static void FindBankPage(int page, int step, Func<ItemDrop.ItemData, bool> matches)
    {
        // The filter runs on the client against ObjectDB item prefabs, and only stable hashes of
        // matching prefab names are sent.
        var prefabs = new HashSet<int>(ObjectDB.instance.m_items
            .Where(prefab => prefab && prefab.TryGetComponent(out ItemDrop drop) && matches(drop.m_itemData))
            .Select(prefab => StringExtensionMethods.GetStableHashCode(prefab.name)));
        // With no matching prefab the miss notice shows without any request.
        if (prefabs.Count == 0) { QuartermasterSearch.ShowPageSearchMiss(step); return; }
        var package = Request(page);
        new BankPageSearch(step, prefabs).Write(package);
        Send(FindRpc, package);
    }

    internal static void UpdateRemoteBank()
    {
        // Runs every LateUpdate, so host and client register once ZRoutedRpc exists.
        Register();
        // The view closes once the player walks away from the banker.
        Player player = Player.m_localPlayer;
        // Hides when the banker or the player is gone or they are 5 m or more apart, the same
        // distance the host's NearQuartermaster uses.
        if (QuartermasterPlugin.RemoteVaultOpen && (!piece || !player ||
            Vector3.Distance(piece.transform.position, player.transform.position) >= 5f))
            InventoryGui.instance?.Hide();
    }

    internal static void CloseRemoteBank()
    {
        // The host is told only while the bank's net view is valid; the snapshot and digest are
        // dropped either way.
        if (piece && piece.BankView && piece.BankView.IsValid()) Send(CloseRpc, Request(SnapshotPage));
        Snapshot = null;
        digest = null;
    }

    internal static bool HasRemoteBankUser() => Time.unscaledTime < remoteUntil;

    /// <summary>
    /// Invokes InventoryGui's private SetupDragItem by reflection on each call, with null arguments
    /// and 1.
    /// </summary>
    internal static void CancelNativeDrag(InventoryGui gui) =>
        AccessTools.Method(typeof(InventoryGui), "SetupDragItem")?.Invoke(gui, new object[] { null, null, 1 });

    internal static void RunRemoteBulk(InventoryGui gui, Container container, bool takeAll)
    {
        Player player = Player.m_localPlayer;
        if (!player || Snapshot == null || !RequireLocalCharacter(player)) return;
        // Take-all withdraws every transferable stack on the snapshot page from its slot.
        if (takeAll)
        {
            Withdraw(Snapshot.GetAllItems().Where(VaultBatch.IsTransferable)
                .Select(item => (item.m_gridPos, item.m_stack)).ToArray());
            return;
        }
        // Otherwise each transferable bag stack within the transfer rows whose drop prefab already
        // appears on the page is deposited as one batch.
        var kinds = Snapshot.GetAllItems().Select(item => item.m_dropPrefab).ToHashSet();
        var stacks = player.GetInventory().GetAllItems().Where(item => VaultBatch.IsTransferable(item) &&
            kinds.Contains(item.m_dropPrefab) && item.m_gridPos.y < QuartermasterPlugin.TransferRows(player.GetInventory())).ToList();
        // Nothing is sent with no stacks or more than MaxEntries.
        if (stacks.Count == 0 || stacks.Count > VaultBatch.MaxEntries) return;
        var payload = VaultBatch.BeginItems(stacks.Count);
        foreach (var item in stacks) payload.Write(VaultBatch.SerializeStack(item, item.m_stack));
        // The stacks leave the bag before the request; giveBack adds them back if the host
        // refuses.
        foreach (var item in stacks) player.GetInventory().RemoveItem(item);
        giveBack = () => stacks.ForEach(item => player.GetInventory().AddItem(item));
        Deposit(payload.GetArray(), true, false);
    }

    // One stack dropped between the player's bag and the remote view.
    static bool Move(Inventory from, Inventory to, ItemDrop.ItemData item, int amount, Vector2i slot)
    {
        Player player = Player.m_localPlayer;
        if (item == null || !player || amount < 1 || amount > item.m_stack) return false;
        // A move within the snapshot goes to the host as a rearrange and one out of it as a
        // withdrawal; the local grid is left for the reply to update.
        if (from == Snapshot && to == Snapshot) { SendMove(item.m_gridPos, slot, amount); return true; }
        if (from == Snapshot) { Withdraw(new[] { (item.m_gridPos, amount) }); return true; }
        if (!VaultBatch.IsTransferable(item) || !RequireLocalCharacter(player)) return false;
        var package = new ZPackage();
        // A clone with the dropped amount is saved together with the target slot, and the source
        // loses that amount. Example: dragging 30 of 50 sends 30 and leaves 20.
        var copy = item.Clone();
        copy.m_stack = amount;
        copy.Save(package);
        package.Write(slot);
        if (amount == item.m_stack) from.RemoveItem(item); else from.RemoveItem(item, amount);
        giveBack = () => from.AddItem(copy);
        Deposit(package.GetArray(), false, false);
        return true;
    }

    static void SendMove(Vector2i from, Vector2i to, int amount)
    {
        var package = Request(SnapshotPage);
        package.Write(digest);
        package.Write(from);
        package.Write(to);
        package.Write(amount);
        Send(MoveRpc, package);
    }

    internal static bool RequireLocalCharacter(Player player)
    {
        // The player must be the one in the loaded profile, whose save receives withdrawn items.
        if (Game.instance && Game.instance.GetPlayerProfile() is { } profile &&
            profile.GetPlayerID() == player.GetPlayerID()) return true;
        player.Message(MessageHud.MessageType.Center, "The Banker needs your saved character.");
        return false;
    }

    internal static bool TryGetPlayer(ZNetPeer peer, out long id, out ZDO zdo)
    {
        // The id comes from the playerID on the peer's character ZDO; 0 or no ZDO means no player.
        zdo = peer == null || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
        id = zdo?.GetLong("playerID") ?? 0;
        return zdo != null && id != 0;
    }

    internal static bool NearQuartermaster(ZDOID bankID, ZDO player)
    {
        ZDO bank = ZDOMan.instance?.GetZDO(bankID);
        return bank != null && player != null && Vector3.Distance(bank.GetPosition(), player.GetPosition()) < 5f;
    }

    // Applies a change to the character, records it, and saves the character. A failed save puts
    // the items and custom data back.
    internal static ReceiptSave SaveReceivedItems(Player player, Func<bool> change, Action record, bool notify)
    {
        var items = player.GetInventory().GetAllItems();
        // Records each item object with its stack and position, because change may edit them in
        // place.
        var before = items.Select(item => (item, item.m_stack, item.m_gridPos)).ToArray();
        var data = new Dictionary<string, string>(player.m_customData);
        // When change reports false there is no save, rollback or notify.
        if (!change()) return ReceiptSave.NoRoom;
        record?.Invoke();
        var profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
        bool saved = false;
        try
        {
            // saved stays false without a profile, on an exception, or when Save returns false.
            if (profile != null) { profile.SavePlayerData(player); saved = profile.Save(); }
        }
        catch (Exception error) { Debug.LogWarning("[Dvergr Banker] " + error.Message); }
        if (!saved)
        {
            items.Clear();
            // Rollback restores the same item objects with their old stacks and positions and
            // drops any item the change added.
            foreach (var (item, stack, pos) in before) { item.m_stack = stack; item.m_gridPos = pos; items.Add(item); }
            player.m_customData.Clear();
            // Custom data is rebuilt from the copy, removing keys that record added.
            foreach (var pair in data) player.m_customData[pair.Key] = pair.Value;
        }
        if (notify) QuartermasterPlugin.NotifyInventoryChanged(player.GetInventory());
        return saved ? ReceiptSave.Ready : ReceiptSave.Pending;
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    static class DropRemoteStack
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
            int amount, Vector2i pos, ref bool __result)
        {
            var to = __instance.GetInventory();
            // Only drags whose source or target is Snapshot are taken over; Priority.First puts
            // this ahead of lower-priority prefixes.
            if (Snapshot == null || fromInventory != Snapshot && to != Snapshot) return true;
            __result = Move(fromInventory, to, item, amount, pos);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData))]
    static class MoveRemoteStack
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            if (Snapshot == null || fromInventory != Snapshot && __instance != Snapshot) return true;
            // The whole stack moves, with its own grid position as the target slot.
            if (item != null) Move(fromInventory, __instance, item, item.m_stack, item.m_gridPos);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
    static class TakeAllRemote
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Inventory __instance, Inventory fromInventory)
        {
            // Only take-all out of Snapshot is taken over.
            if (Snapshot == null || fromInventory != Snapshot) return true;
            RunRemoteBulk(InventoryGui.instance, null, true);
            return false;
        }
    }
}
