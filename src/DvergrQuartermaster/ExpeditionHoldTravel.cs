/*
 * Moves the local player between a longship hatch and a hold room high above the world, and the
 * server decides each destination. A client sends the ID of the object it used to the server.
 * Resolve works out the hold or deck target, the server replies, and a per-peer Watch lets that
 * client poll the moving ship's deck position for up to 40 s. Travel starts the teleport and, for
 * deck trips, stores a DeckReturn that the UpdateTeleport prefix reads each frame to steer the
 * player onto the ship or onto the rescue point. A host player skips the messages and resolves
 * directly.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster;

internal static class ExpeditionHoldTravel
{
    /// <summary>
    /// The server registers the request and track names on each peer, and the client registers the
    /// reply and deck names, so both sides must use the same strings.
    /// </summary>
    private const string RequestRpc = "Solrenia_Dvergr_HoldUse_1";
    private const string ReplyRpc = "Solrenia_Dvergr_HoldTravel_2";
    private const string TrackRpc = "Solrenia_Dvergr_HoldTrack_1";
    private const string DeckRpc = "Solrenia_Dvergr_HoldDeck_1";
    /// <summary>
    /// Hold rooms sit on a 96 by 96 grid at a fixed height, so at most 9216 rooms can exist.
    /// </summary>
    private const int GridWidth = 96;
    private const float UseRadius = 4.5f;
    private const float HoldHeight = 4200f;
    /// <summary>
    /// Client state: the object ID of the last hatch or ladder request, and the unscaled time until
    /// which its reply is accepted and new requests are absorbed.
    /// </summary>
    private static ZDOID requested;
    private static float requestUntil;
    /// <summary>
    /// The local player's deck trip in progress, or null when there is none; the UpdateTeleport
    /// prefix reads and clears it.
    /// </summary>
    private static DeckReturn deckReturn;

    /// <summary>
    /// Returns true when the use was handled, including while an earlier request is still pending.
    /// Returns false when there is no network, no valid object or no ready server peer.
    /// </summary>
    internal static bool Request(Player player, ZNetView interaction)
    {
        ZNet net = ZNet.instance;
        if (!net || !interaction || !interaction.IsValid()) return false;
        ZDOID interactionID = interaction.GetZDO().m_uid;
        // A host resolves and travels at once, with no RPC.
        if (net.IsServer())
        {
            Travel(player, Resolve(interactionID, player.transform.position));
            return true;
        }
        ZNetPeer host = net.GetServerPeer();
        if (host == null || !host.IsReady()) return false;
        // Repeat presses within 4 s of a request are absorbed instead of sent again.
        if (Time.unscaledTime < requestUntil) return true;
        requested = interactionID;
        requestUntil = Time.unscaledTime + 4f;
        ZPackage packet = new();
        packet.Write(interactionID);
        host.m_rpc.Invoke(RequestRpc, packet);
        return true;
    }

    /// <summary>
    /// The 12-byte size check accepts exactly one ZDOID. The player's position comes from the
    /// peer's player ZDO, not from anything the client sends.
    /// </summary>
    private static void HandleRequest(ZNet net, ZNetPeer peer,
        ZPackage packet, Watch watch)
    {
        if (net != ZNet.instance || !net.IsServer() || packet?.Size() != 12
            || !peer.IsReady() || !SharedVaultLink.TryGetPlayer(peer,
                out _, out ZDO playerZDO)) return;
        ZDOID interactionID = packet.ReadZDOID();
        var destination = Resolve(interactionID,
            playerZDO.GetPosition());
        // The reply is the ZDOID and a bool (13 bytes), or those plus position, rotation, ship ID
        // and rescue point (65 bytes).
        ZPackage reply = new();
        reply.Write(interactionID);
        reply.Write(destination.HasValue);
        if (destination.HasValue)
        {
            var value = destination.Value;
            reply.Write(value.Position);
            reply.Write(value.Rotation);
            reply.Write(value.Ship);
            reply.Write(value.Rescue);
            // Arms this peer's Watch so HandleTrack answers polls about this ship for 40 s. For
            // hold trips Ship is ZDOID.None, which keeps polling closed.
            watch.Ship = value.Ship;
            watch.Until = Time.unscaledTime + 40f;
            watch.NextPoll = 0f;
        }
        peer.m_rpc.Invoke(ReplyRpc, reply);
    }

    /// <summary>
    /// Replies are dropped after the deadline or when they answer a different request. The player
    /// must still stand at the same hatch or ladder, since they may have walked away while waiting.
    /// </summary>
    private static void HandleReply(ZNet net, ZNetPeer host, ZPackage reply)
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead()
            || player.IsTeleporting() || player.InCutscene()
            || net != ZNet.instance || net.IsServer()
            || host != net.GetServerPeer() || reply == null
            || (reply.Size() != 13 && reply.Size() != 65)
            || Time.unscaledTime > requestUntil
            || reply.ReadZDOID() != requested) return;
        // Clearing the deadline makes the reply single use and allows a new request at once.
        requestUntil = 0f;
        var zdo = ZDOMan.instance.GetZDO(requested);
        if (!IsAtHatch(zdo, player.transform.position)
            && !IsAtLadder(zdo, player.transform.position)) return;
        bool found = reply.ReadBool();
        // A found reply must carry the full 65-byte payload.
        if (found && reply.Size() != 65) return;
        Travel(player, found
            ? (reply.ReadVector3(), reply.ReadQuaternion(),
                reply.ReadZDOID(), reply.ReadVector3())
            : null);
    }

    // Answers deck polls only for the ship of the peer's recent travel.
    private static void HandleTrack(ZNet net, ZNetPeer peer,
        ZPackage packet, Watch watch)
    {
        // Answers are limited to one per 0.2 s and must name the watched ship.
        float now = Time.unscaledTime;
        if (net != ZNet.instance || !net.IsServer() || !peer.IsReady()
            || packet?.Size() != 12 || watch.Ship == ZDOID.None
            || now > watch.Until || now < watch.NextPoll
            || packet.ReadZDOID() != watch.Ship) return;
        watch.NextPoll = now + 0.2f;
        ZDO ship = LiveShip(watch.Ship);
        ZPackage reply = new();
        reply.Write(watch.Ship);
        // A false flag alone (13 bytes) tells the client the ship is gone; otherwise the reply is
        // 41 bytes with the deck position and rotation.
        reply.Write(ship != null);
        if (ship != null)
        {
            reply.Write(NomadLongship.DeckPosition(ship,
                ExpeditionHold.DeckArrival));
            reply.Write(ship.GetRotation());
        }
        peer.m_rpc.Invoke(DeckRpc, reply);
    }

    private static void HandleDeck(ZNet net, ZNetPeer host, ZPackage reply)
    {
        // Updates the stored deck target and confirmation time. A 13-byte not-found reply marks
        // the trip lost, so the prefix switches to the rescue point.
        DeckReturn state = deckReturn;
        if (state == null || state.Lost || net != ZNet.instance
            || net.IsServer() || host != net.GetServerPeer()
            || reply == null || (reply.Size() != 13 && reply.Size() != 41)
            || reply.ReadZDOID() != state.Ship) return;
        bool found = reply.ReadBool();
        if (!found && reply.Size() == 13) state.Lost = true;
        if (found && reply.Size() == 41)
        {
            state.Position = reply.ReadVector3();
            state.Rotation = reply.ReadQuaternion();
            state.LastConfirmed = Time.unscaledTime;
        }
    }

    /// <summary>
    /// Returns null when the object is neither a hatch nor a ladder within range, or when no
    /// destination can be found.
    /// </summary>
    private static (Vector3 Position, Quaternion Rotation,
        ZDOID Ship, Vector3 Rescue)? Resolve(ZDOID id, Vector3 playerPosition)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        if (IsAtHatch(zdo, playerPosition))
        {
            // At a hatch, the ship's identity must parse as a 32-digit hex Guid, and the hold with
            // that identity is reused or a new room is made for it. The result carries no ship ID,
            // so no deck tracking follows.
            if (DvergrBuildInvestment.IsPlacementPending(zdo)) return null;
            string identity = zdo.GetString(
                ExpeditionHold.ShipKey, "");
            if (!Guid.TryParseExact(identity, "N", out _)) return null;
            ZDO hold = Find(ExpeditionHold.Prefab,
                identity) ?? CreateRoom(identity);
            return hold == null ? null
                : (hold.GetPosition() + ExpeditionHold.Arrival,
                    Quaternion.identity, ZDOID.None, Vector3.zero);
        }
        // At a ladder, the longship with the hold's identity is the target if it is alive. Its
        // rescue fallback is the start-location point, or the hold's own arrival spot when that
        // point cannot be found.
        if (!IsAtLadder(zdo, playerPosition)) return null;
        ZDO ship = Find(NomadLongship.Prefab, zdo.GetString(
            ExpeditionHold.ShipKey, ""));
        var rescue = RescuePoint();
        if (ship != null && LiveShip(ship.m_uid) != null)
        {
            // Travel to the server's deck target, then
            // UpdateTeleport follows the rendered ship once available.
            return (NomadLongship.DeckPosition(ship,
                    ExpeditionHold.DeckArrival),
                ship.GetRotation(), ship.m_uid,
                rescue ?? zdo.GetPosition() + ExpeditionHold.Arrival);
        }
        // If the ship is gone or dead, the player goes straight to the rescue point with no ship
        // to follow.
        return !rescue.HasValue ? null
            : (rescue.Value, Quaternion.identity, ZDOID.None, Vector3.zero);
    }

    /// <summary>
    /// Returns a point 5 units along +z from the start location's icon and 4 units above the
    /// terrain height there, or null when the icon is not found.
    /// </summary>
    private static Vector3? RescuePoint()
    {
        if (!ZoneSystem.instance.GetLocationIcon(
            Game.instance.m_StartLocation, out Vector3 spawn)) return null;
        Vector3 point = spawn + Vector3.forward * 5f;
        point.y = WorldGenerator.instance.GetHeight(point.x, point.z) + 4f;
        return point;
    }

    /// <summary>
    /// True only for a longship ZDO whose hatch deck position is closer than 4.5 units.
    /// </summary>
    private static bool IsAtHatch(ZDO zdo, Vector3 position)
    {
        return zdo != null && zdo.GetPrefab() == StringExtensionMethods
            .GetStableHashCode(NomadLongship.Prefab)
            && Vector3.Distance(position, NomadLongship.DeckPosition(zdo,
                ExpeditionHold.DeckHatch)) < UseRadius;
    }

    /// <summary>
    /// True only for a hold ZDO whose exit ladder point is closer than 4.5 units.
    /// </summary>
    private static bool IsAtLadder(ZDO zdo, Vector3 position)
    {
        return zdo != null && zdo.GetPrefab() == StringExtensionMethods
            .GetStableHashCode(ExpeditionHold.Prefab)
            && Vector3.Distance(position, zdo.GetPosition()
                + ExpeditionHold.ExitLadder) < UseRadius;
    }

    /// <summary>
    /// A ship with no stored health counts as alive through the default of 1; a health of 0 or
    /// below counts as gone.
    /// </summary>
    private static ZDO LiveShip(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && zdo.GetPrefab() == StringExtensionMethods
            .GetStableHashCode(NomadLongship.Prefab)
            && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f ? zdo : null;
    }

    /// <summary>
    /// Scans every ZDO that holds a string under the identity key and returns the first one of the
    /// given prefab whose identity matches. An empty identity matches nothing.
    /// </summary>
    private static ZDO Find(string prefab, string identity)
    {
        if (identity.Length == 0) return null;
        int prefabHash = StringExtensionMethods.GetStableHashCode(prefab);
        foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(
            ZDOExtraData.Type.String,
            StringExtensionMethods.GetStableHashCode(
                ExpeditionHold.ShipKey)))
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null && zdo.GetPrefab() == prefabHash
                && zdo.GetString(ExpeditionHold.ShipKey, "")
                    == identity)
                return zdo;
        }
        return null;
    }

    /// <summary>
    /// Spawns a hold at the lowest room number from 1 to 9216 that no existing hold records.
    /// Returns null if every room is taken or the spawned object has no ZDO.
    /// </summary>
    private static ZDO CreateRoom(string identity)
    {
        GameObject prefab = DvergrContent.Find(
            ExpeditionHold.Prefab);
        if (!prefab) return null;
        HashSet<int> occupied = [];
        int prefabHash = StringExtensionMethods.GetStableHashCode(
            ExpeditionHold.Prefab);
        int roomHash = StringExtensionMethods.GetStableHashCode(
            ExpeditionHold.RoomSlot);
        foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(
            ZDOExtraData.Type.Int, roomHash))
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null && zdo.GetPrefab() == prefabHash)
                occupied.Add(zdo.GetInt(ExpeditionHold.RoomSlot));
        }
        for (int room = 1; room <= GridWidth * GridWidth;
            room++)
        {
            if (occupied.Contains(room)) continue;
            int index = room - 1;
            // Rooms map row by row: room 1 is cell (0, 0), room 2 is (1, 0) and room 97 is (0, 1).
            Vector3 position = new(CellOffset(index % GridWidth),
                HoldHeight, CellOffset(index / GridWidth));
            GameObject temporary = UnityEngine.Object.Instantiate(
                prefab, position, Quaternion.identity);
            ZDO zdo = temporary.GetComponent<ZNetView>().GetZDO();
            if (zdo == null)
            {
                UnityEngine.Object.Destroy(temporary);
                return null;
            }
            // Find and later CreateRoom calls read back these two values.
            zdo.Set(ExpeditionHold.ShipKey, identity);
            zdo.Set(ExpeditionHold.RoomSlot, room);
            return zdo;
        }
        return null;
    }

    /// <summary>
    /// Maps a grid index to a coordinate that spreads outward from 0 in 128-unit steps, alternating
    /// sides: 0 gives 0, 1 gives 128, 2 gives -128, 3 gives 256 and 4 gives -256.
    /// </summary>
    private static float CellOffset(int index)
    {
        return (index + 1) / 2 * (index % 2 == 0 ? -128f : 128f);
    }

    /// <summary>
    /// Only a deck trip (ship ID not None) leaves a DeckReturn behind, and a hold trip clears any
    /// earlier one. A null destination or a refused teleport shows a message instead.
    /// </summary>
    private static void Travel(Player player, (Vector3 Position, Quaternion Rotation, ZDOID Ship,
        Vector3 Rescue)? destination)
    {
        if (destination.HasValue
            && player.TeleportTo(destination.Value.Position,
                destination.Value.Rotation, true))
        {
            var value = destination.Value;
            deckReturn = value.Ship == ZDOID.None ? null : new DeckReturn
            {
                Ship = value.Ship,
                Position = value.Position,
                Rotation = value.Rotation,
                Rescue = value.Rescue,
                Started = Time.unscaledTime,
                LastConfirmed = Time.unscaledTime
            };
        }
        else player.Message(MessageHud.MessageType.Center, destination.HasValue
            ? "Wait a moment and try the hatch again."
            : "The expedition hatch is unavailable. Try again in a moment.");
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class RegisterPeer
    {
        /// <summary>
        /// On the server, each connection gets its own Watch, shared by its request and track
        /// handlers. On a client, a new connection also clears any pending request and deck state.
        /// </summary>
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer())
            {
                Watch watch = new();
                peer.m_rpc.Register<ZPackage>(RequestRpc,
                    (_, packet) => HandleRequest(__instance, peer, packet,
                        watch));
                peer.m_rpc.Register<ZPackage>(TrackRpc,
                    (_, packet) => HandleTrack(__instance, peer, packet,
                        watch));
            }
            else
            {
                requestUntil = 0f;
                deckReturn = null;
                peer.m_rpc.Register<ZPackage>(ReplyRpc,
                    (_, packet) => HandleReply(__instance, peer, packet));
                peer.m_rpc.Register<ZPackage>(DeckRpc,
                    (_, packet) => HandleDeck(__instance, peer, packet));
            }
        }
    }

    // While teleporting to a longship deck, follow the ship and fall
    // back to the rescue point once it is lost or the wait runs out.
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    private static class TrackDeckArrival
    {
        private static void Prefix(Player __instance,
            ref Vector3 ___m_teleportTargetPos,
            ref Quaternion ___m_teleportTargetRot,
            ref float ___m_teleportTimer)
        {
            DeckReturn state = deckReturn;
            ZNet net = ZNet.instance;
            if (state == null || !net || __instance !=
                    Player.m_localPlayer)
                return;
            // Once the teleport has ended, the trip state is dropped.
            if (!__instance.IsTeleporting())
            {
                deckReturn = null;
                return;
            }
            float now = Time.unscaledTime;
            ZDO ship = LiveShip(state.Ship);
            // Only the server sees the ship's absence directly; clients learn of it through
            // HandleDeck.
            if (net.IsServer() && ship == null)
                state.Lost = true;
            // If the ship is lost or more than 28 s have passed, the target becomes the rescue
            // point, the timer is set to 2 and tracking ends.
            if (state.Lost || now - state.Started > 28f)
            {
                ___m_teleportTargetPos = state.Rescue;
                ___m_teleportTargetRot = Quaternion.identity;
                ___m_teleportTimer = 2f;
                deckReturn = null;
                return;
            }
            // Only clients poll the server for the ship's deck target.
            if (!net.IsServer() && now >= state.NextPoll)
            {
                state.NextPoll = now + .45f;
                ZPackage packet = new();
                packet.Write(state.Ship);
                net.GetServerPeer()?.m_rpc.Invoke(TrackRpc, packet);
            }
            // The target prefers the rendered ship instance, then the server's ZDO-based deck
            // position, then a client's last polled pose. The server branch never sees a null
            // ship, because that case was marked lost and returned above.
            GameObject remote = ship != null
                ? ZNetScene.instance.FindInstance(state.Ship) : null;
            ___m_teleportTargetPos = remote
                ? remote.transform.TransformPoint(ExpeditionHold.DeckArrival)
                : net.IsServer()
                    ? NomadLongship.DeckPosition(ship,
                        ExpeditionHold.DeckArrival)
                    : state.Position;
            ___m_teleportTargetRot = remote ? remote.transform.rotation
                : net.IsServer() ? ship.GetRotation() : state.Rotation;
            // Caps the timer at 7 while no rendered ship exists, or on a client whose last
            // confirmation is more than 1.15 s old.
            if (!remote || !net.IsServer()
                && now - state.LastConfirmed > 1.15f)
            {
                ___m_teleportTimer = Mathf.Min(___m_teleportTimer, 7f);
            }
        }
    }

    /// <summary>
    /// Client record of one deck trip: the target ship, the last known deck pose, the rescue point,
    /// and times for start, confirmation and the next poll.
    /// </summary>
    private sealed class DeckReturn
    {
        internal ZDOID Ship;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 Rescue;
        internal float Started;
        internal float LastConfirmed;
        internal float NextPoll;
        internal bool Lost;
    }

    /// <summary>
    /// Server record for each peer: which ship it may poll, until when, and the earliest time of
    /// the next answer.
    /// </summary>
    private sealed class Watch
    {
        internal ZDOID Ship;
        internal float Until;
        internal float NextPoll;
    }
}
