/*
 * Checks a client's vault save revision with the server before letting a bank interaction run. On
 * a server, without a network, or when the character has no recorded revision, the action runs at
 * once. Otherwise Interact keeps a single pending request, sends world, request id, bank ZDOID and
 * the revision, and the server checks proximity and the revision before replying accepted or not.
 * Complete runs the stored action only for a reply to the latest request, in the same world,
 * within eight seconds and while the player is still near the bank. Handlers are registered per
 * connection by a Harmony postfix, and SaveRevision is the text form carried in both packets.
 */
using System;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster;

internal static class RemoteSaveGuard
{
    private const string CheckRpc = "Solrenia_DQ_CheckSaveHistory_1";
    private const string ReplyRpc = "Solrenia_DQ_SaveHistoryReply_1";
    internal const int MaxRecordBytes = 151;
    private const string Mismatch = "Bank save mismatch. Restore the world and mod files that match this character.";
    /// <summary>
    /// Each request gets the next id, and Complete accepts only a reply carrying the current one,
    /// so replies to older requests are dropped.
    /// </summary>
    private static int requestId;
    /// <summary>
    /// Only one request is held; a new Interact overwrites it, so its predecessor's reply fails the
    /// id check.
    /// </summary>
    private static (ZNetPeer peer, Player player, QuartermasterPiece piece, Func<bool> action, float deadline) pending;

    internal static bool Interact(QuartermasterPiece piece, Player player, Func<bool> action)
    {
        ZNet net = ZNet.instance;
        if (!net || net.IsServer())
        {
            return action();
        }
        long world = net.GetWorldUID();
        SaveRevision local;
        try
        {
            // An unreadable local record shows the mismatch message and returns true, so the
            // interaction counts as handled without the action running.
            local = CharacterSaveCheckpoint.WorldRecord(player, world, "vault");
        }
        catch (InvalidDataException error)
        {
            Debug.LogWarning("[Dvergr Banker] " + error.Message);
            TellMismatch(player);
            return true;
        }
        // Number 0 means no vault revision exists yet, so there is nothing for the server to
        // compare.
        if (local.Number == 0)
        {
            return action();
        }
        ZNetPeer server = net.GetServerPeer();
        ZNetView bankView = piece.BankView;
        if (server == null || !server.IsReady() || !bankView || !bankView!.IsValid())
        {
            // Returning false here reports the interaction as not handled and sends nothing.
            return false;
        }
        pending = (server, player, piece, action, Time.unscaledTime + 8f);
        ZPackage request = new ZPackage();
        request.Write(world);
        request.Write(++requestId);
        request.Write(bankView!.GetZDO().m_uid);
        Write(request, local);
        // The second revision slot is always sent empty; the server parses it and discards it.
        Write(request, default);
        server.m_rpc.Invoke(CheckRpc, request);
        return true;
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class RegisterSaveCheck
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer())
            {
                // The closure captures this peer so Validate can confirm the request came from
                // that same connected peer.
                peer.m_rpc.Register<ZPackage>(CheckRpc, (_, request) => Validate(__instance, peer, request));
            }
            else
            {
                // A fresh connection clears any request sent over an earlier one.
                pending = default;
                peer.m_rpc.Register<ZPackage>(ReplyRpc, (_, response) => Complete(__instance, peer, response));
            }
        }
    }

    private static void Validate(ZNet net, ZNetPeer peer, ZPackage request)
    {
        if (net != ZNet.instance || !net.IsServer() || !peer.IsReady() || net.GetPeer(peer.m_uid) != peer ||
            request == null || request.Size() < 26 || request.Size() > 326)
        {
            return;
        }
        long world = request.ReadLong();
        if (world != net.GetWorldUID())
        {
            return;
        }
        int id = request.ReadInt();
        ZDOID bankID = request.ReadZDOID();
        // The sender must map to a player ZDO that is near the referenced bank.
        if (!SharedVaultLink.TryGetPlayer(peer, out _, out ZDO player) ||
            !SharedVaultLink.NearQuartermaster(bankID, player))
        {
            return;
        }

        bool accepted = false;
        try
        {
            // Both revisions must parse, chainless ones included, and nothing may follow them;
            // otherwise the client gets no reply at all.
            if (!TryRead(request, out SaveRevision character, true) ||
                !TryRead(request, out SaveRevision ignored, true) || request.GetPos() != request.Size())
            {
                return;
            }
            if (character.Number > 0)
            {
                // Any of the caught exceptions below leaves accepted false, so the reply reports a
                // mismatch instead of staying silent.
                WorldSaveCheckpoint.CheckCharacter(world, "vault", character);
            }
            accepted = true;
        }
        catch (Exception error) when (error is IOException ||
            error is UnauthorizedAccessException || error is InvalidDataException)
        {
            Debug.LogWarning("[Dvergr Banker] Dedicated save history mismatch: " + error.Message);
        }
        ZPackage response = new ZPackage();
        response.Write(world);
        response.Write(id);
        response.Write(accepted);
        peer.m_rpc.Invoke(ReplyRpc, response);
    }

    private static void Complete(ZNet net, ZNetPeer peer, ZPackage response)
    {
        var saved = pending;
        if (net != ZNet.instance || net.IsServer() || peer != net.GetServerPeer() || peer != saved.peer ||
            response == null || response.Size() != 13 || response.ReadLong() != net.GetWorldUID() ||
            response.ReadInt() != requestId)
        {
            return;
        }
        // The request is cleared before the remaining checks, so one reply is used at most once.
        pending = default;
        if (!saved.player || saved.player != Player.m_localPlayer || saved.player.IsDead() ||
            !saved.piece || Time.unscaledTime > saved.deadline ||
            Vector3.Distance(saved.piece.transform.position, saved.player.transform.position) >= 5f)
        {
            return;
        }
        if (response.ReadBool())
        {
            saved.action();
        }
        else
        {
            TellMismatch(saved.player);
        }
    }

    private static void TellMismatch(Player player)
    {
        player.Message(MessageHud.MessageType.Center, Mismatch);
    }

    internal static void Write(ZPackage message, SaveRevision revision)
    {
        // An absent revision travels as an empty string, which TryRead turns back into the
        // default.
        message.Write(revision.Number == 0 ? "" : revision.ToString());
    }

    internal static bool TryRead(ZPackage message, out SaveRevision revision, bool allowLegacy = false)
    {
        revision = default;
        string text = message.ReadString();
        // Empty text succeeds with the default; otherwise the text must parse and have a positive
        // number and a real digest, plus a chain unless legacy input is allowed.
        return text.Length == 0 || SaveRevision.TryParse(text, false, out revision) &&
            revision.Number > 0 && revision.Digest != "-" &&
            (allowLegacy || revision.Chain != null);
    }
}

internal readonly struct SaveRevision
{
    internal readonly long Number;
    internal readonly string Digest;
    internal readonly string Chain;
    internal SaveRevision(long number, string digest, string chain = null) { Number = number; Digest = digest; Chain = chain; }
    internal bool Matches(SaveRevision other) => Number == other.Number && Digest == other.Digest && Chain == other.Chain;
    /// <summary>
    /// Only 64 uppercase hex digits pass; lowercase is rejected.
    /// </summary>
    private static bool IsHash(string value) => value.Length == 64 && Array.TrueForAll(value.ToCharArray(), digit => ('0' <= digit && digit <= '9') || ('A' <= digit && digit <= 'F'));
    // Reads back ToString; the digest is "-" or a hash. requireChain refuses a missing chain.
    internal static bool TryParse(string text, bool requireChain, out SaveRevision revision)
    {
        revision = default;
        string[] parts = text.Split(' ');
        // Needs two or three space-separated parts, an unsigned number, and a digest of "-" or a
        // hash; e.g. "7 -" parses to Number 7 with no chain unless requireChain is set.
        if (parts.Length is not (2 or 3) || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out long number) ||
            parts[1] != "-" && !IsHash(parts[1]) || (parts.Length == 3 ? !IsHash(parts[2]) : requireChain)) return false;
        revision = new SaveRevision(number, parts[1], parts.Length == 3 ? parts[2] : null);
        return true;
    }
    public override string ToString() => Number.ToString(CultureInfo.InvariantCulture) + " " + Digest + (Chain == null ? "" : " " + Chain);
}
