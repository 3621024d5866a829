/*
 * Gives the Roggi NPC a guide shown once per character, a hover prompt, and a server-side postfix
 * that places one persistent instance near the start location in each world. The spawner retries
 * every half second until a global key records success. It first loads zones on dedicated servers,
 * then looks for an existing instance before searching rings of candidates for dry, flat, clear
 * ground. MakePermanent and Seat prepare the prefab: persistent and no longer a build piece, with
 * a single interaction collider, a copied bench mesh and a sitting pose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster;

internal sealed class Roggi : MonoBehaviour
{
    internal const string Prefab = "Solrenia_DvergrRoggi";
    private const string WorldKey = "solrenia_dvergr_roggi_at_standing_stones";
    private const string GuideKey = "solrenia_dvergr_roggi_guide";

    private const string Guide = "Welcome, traveler. Sell spare materials, meals or trophies to raise your first Coins. The Sell hint shows the next stack and its price. Buy a Hammer, provisions, and basic gear from my shop. As you defeat the bosses, I stock better supplies, equipment, and altar offerings." +
        "\n\nSpecialists pay more. The Crop Merchant buys crops and sells cultivators and discovered seeds. The Huntsman buys meat and sells bows and crossbows. Take trophies and treasure to the Trophy Merchant." +
        "\n\nUse the Hammer to pitch a camp under Furniture. Claim its bed under a roof, fuel the hearth with Coins, and hire guards under Misc. Shore Bankers and the Banker aboard the Dvergr Expedition Longship share one vault. Use the Coins filter to find your savings. Bring Coins in your purse when you shop. Offer Coins from your hotbar to expand the vault or improve a shore workshop.\n\nTalk again to trade.";

    /// <summary>
    /// Shows on a character's first talk and on every alternate talk; the unique key it records
    /// makes later plain talks return false.
    /// </summary>
    internal bool TryShowGuide(Player player, bool alternate)
    {
        if (!TextViewer.instance || (!alternate && player.HaveUniqueKey(GuideKey)))
        {
            return false;
        }
        StoreGui.instance.Hide();
        TextViewer.instance.ShowText(TextViewer.Style.Raven, "Roggi’s guide to Dvergr Allies", Guide, true);
        if (!player.HaveUniqueKey(GuideKey))
        {
            player.AddUniqueKey(GuideKey);
        }
        return true;
    }

    internal string HoverText(Player player)
    {
        // Before the guide has been seen the prompt offers only Talk; afterwards it offers Trade
        // plus the alternate key for the guide.
        if (!player || !player.HaveUniqueKey(GuideKey))
        {
            return Localization.instance.Localize("Roggi\n[<color=yellow><b>$KEY_Use</b></color>] Talk");
        }
        // The binding name depends on gamepad use and its control scheme, so the label matches the
        // active device.
        string actionName = ZInput.IsGamepadActive()
            ? (ZInput.IsNonClassicFunctionality() ? "JoyAltKeys" : "JoyAltPlace")
            : "AltPlace";
        string action = ZInput.instance?.GetBoundKeyString(actionName, true);
        if (string.IsNullOrEmpty(action))
        {
            action = "Alternate";
        }
        return Localization.instance.Localize(
            "Roggi\n[<color=yellow><b>$KEY_Use</b></color>] Trade\n[<color=yellow><b>" + action +
            " + $KEY_Use</b></color>] Guide");
    }

    [HarmonyPatch(typeof(ZoneSystem), "Update")]
    private static class SpawnAtStandingStones
    {
        /// <summary>
        /// Spawner state is per ZoneSystem instance and resets whenever a different instance runs
        /// this update.
        /// </summary>
        private static readonly List<ZDO> Existing = new List<ZDO>();
        private static ZoneSystem world;
        private static bool finished;
        private static float nextAttempt;
        private static void Postfix(ZoneSystem __instance)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
                !Game.instance || !ZNetScene.instance)
            {
                return;
            }
            if (world != __instance)
            {
                world = __instance;
                finished = false;
                nextAttempt = 0f;
                Existing.Clear();
            }
            // Attempts run at most every half second of unscaled time until the world is finished.
            if (finished || Time.unscaledTime < nextAttempt)
            {
                return;
            }
            nextAttempt = Time.unscaledTime + 0.5f;

            if (__instance.GetGlobalKey(WorldKey))
            {
                finished = true;
                return;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(Prefab);
            // Waits until the prefab is registered, locations exist, and the start location has a
            // map icon that gives its centre.
            if (!prefab || !__instance.LocationsGenerated ||
                !__instance.GetLocationIcon(Game.instance.m_StartLocation, out Vector3 center))
            {
                return;
            }
            bool dedicated = ZNet.instance.IsDedicated();
            if (!__instance.IsZoneLoaded(center))
            {
                // Only a dedicated server loads the zone itself, and only while a ready peer's
                // reference point is within 96 m of the centre; otherwise it waits.
                if (dedicated && ZNet.instance.GetPeers().Any(peer =>
                    peer.IsReady() && Vector3.Distance(peer.GetRefPos(), center) <= 96f))
                {
                    LoadLocalZone(__instance, ZoneSystem.GetZone(center));
                }
                return;
            }

            Existing.Clear();
            // Looks for an instance already in the sectors around the centre by the prefab's
            // stable hash, so a restarted world with the key unset does not get a second Roggi.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center),
                new SimulationDistance(1, 0, true), Existing);
            int hash = StringExtensionMethods.GetStableHashCode(Prefab);
            if (!Existing.Exists(zdo => zdo.GetPrefab() == hash))
            {
                if (!TrySeat(__instance, center, out Vector3 position))
                {
                    if (dedicated)
                    {
                        // With no seat found, a dedicated server loads one more nearby zone per
                        // attempt and tries again later.
                        LoadNearbySeatZones(__instance, center);
                    }
                    return;
                }
                // The new Roggi faces the start centre, flattened so it stays upright.
                Vector3 facing = Vector3.ProjectOnPlane(center - position, Vector3.up);
                GameObject spawned = Instantiate(prefab, position, Quaternion.LookRotation(facing));
                ZNetView view = spawned.GetComponent<ZNetView>();
                if (!view.IsValid())
                {
                    // An invalid view means no network object was made; the clone is removed and
                    // the key stays unset so a later attempt retries.
                    UnityEngine.Object.Destroy(spawned);
                    return;
                }
            }
            // Reached both when an instance already existed and after a successful spawn.
            __instance.SetGlobalKey(WorldKey);
            finished = true;
        }

        private static void LoadNearbySeatZones(ZoneSystem zoneSystem, Vector3 center)
        {
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    // Tries a 3×3 grid spaced 18 m around the centre and stops after the first
                    // zone that loads, so one zone is loaded per call.
                    Vector2s candidate = ZoneSystem.GetZone(center + new Vector3(x * 18f, 0f, z * 18f));
                    if (!zoneSystem.IsZoneLoaded(candidate) && LoadLocalZone(zoneSystem, candidate))
                    {
                        return;
                    }
                }
            }
        }

        private static bool TrySeat(ZoneSystem zoneSystem, Vector3 center, out Vector3 found)
        {
            int mask = LayerMask.GetMask("piece", "static_solid", "Default");
            // Candidates lie on rings of 12, 15 and 18 m at 12 bearings 30° apart starting at 20°,
            // 36 in all, tried nearest ring first.
            foreach (float distance in new[] { 12f, 15f, 18f })
            {
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    Vector3 outward = Quaternion.Euler(0f, attempt * 30f + 20f, 0f) * Vector3.forward;
                    Vector3 candidate = center + outward * distance;
                    // Rejects unloaded or groundless spots, ground below water level + 0.5, more
                    // than 0.3 m height change one unit further out, or anything hitting a 0.55 m
                    // capsule from 0.35 to 1.1 m up.
                    if (!zoneSystem.IsZoneLoaded(candidate) || !zoneSystem.GetGroundHeight(candidate, out candidate.y) ||
                        candidate.y < zoneSystem.m_waterLevel + 0.5f ||
                        !zoneSystem.GetGroundHeight(candidate + outward, out float outerGround) ||
                        Mathf.Abs(outerGround - candidate.y) > 0.3f ||
                        Physics.CheckCapsule(candidate + Vector3.up * 0.35f,
                            candidate + Vector3.up * 1.1f, 0.55f, mask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    // Raised 2.5 cm above the ground height.
                    found = candidate + Vector3.up * 0.025f;
                    return true;
                }
            }
            found = default;
            return false;
        }

        /// <summary>
        /// Built once through reflection from ZoneSystem's non-public PokeLocalZone method.
        /// </summary>
        private static readonly Func<ZoneSystem, Vector2s, bool> LoadLocalZone =
            AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(
                AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone"));
    }

    internal static void MakePermanent(GameObject prefab)
    {
        prefab.AddComponent<Roggi>();
        prefab.GetComponent<ZNetView>().m_persistent = true;
        foreach (MonoBehaviour behaviour in prefab.GetComponents<MonoBehaviour>())
        {
            // Removing these keeps the prefab from being handled as a build piece, a structure
            // with health, or a destructible.
            if (behaviour is Piece || behaviour is WearNTear || behaviour is Destructible)
            {
                DestroyImmediate(behaviour);
            }
        }
    }

    internal static void Seat(GameObject prefab, GameObject visual, BoxCollider interaction)
    {
        // Every collider except the interaction box is removed, including those on children.
        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
        {
            if (collider != interaction)
            {
                DestroyImmediate(collider);
            }
        }
        interaction.center = new Vector3(0f, 0.61f, 0f);
        interaction.size = new Vector3(0.83f, 1.22f, 0.82f);
        GameObject bench = DvergrContent.Find("piece_bench01");
        if (bench)
        {
            Transform holder = new GameObject("Roggi’s bench").transform;
            holder.SetParent(prefab.transform, false);
            holder.localPosition = Vector3.back * 0.1f;
            DvergrHolding.CopyMeshes(bench.transform, holder, out _);
        }
        // Added without HandsOccupied, so this sitter also gets the lap hand pose.
        visual.AddComponent<RoggiSitting>();
    }

    public Roggi()
    {
    }
}
