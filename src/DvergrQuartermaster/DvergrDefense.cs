/*
 * Makes a Dvergr defender piece shoot hostile creatures. Only the owner of the ZNetView scans,
 * four times a second, and applies damage. It stores the aiming angle and the next-ready time in
 * the ZDO so every client shares the pose and cooldown, then broadcasts a shot RPC that each
 * client with a local player renders as weapon effects plus a brief tracer line. Frost and Ember
 * defenders stay idle, and cannot be placed without the no-cost cheat, until the Bonemass or Moder
 * global key is set. Targeting picks the nearest hostile in range with a clear line of sight.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Solrenia.FieldArtillery;
using UnityEngine;

namespace DvergrQuartermaster;

internal sealed class DvergrDefense : MonoBehaviour
{
    internal enum Kind { Crossbow, Frost, Ember }
    /// <summary>
    /// RPC name plus ZDO keys for the network-time ready tick and the shared facing angle.
    /// </summary>
    private const string ShotRpc = "Solrenia_DvergrDefenseShot", ReadyAt = "solrenia.dvergr.defense.readyAt", Facing = "solrenia.dvergr.defense.facing";
    /// <summary>
    /// One tracer material, created on the first shot and shared by all defenders.
    /// </summary>
    private static Material tracer;
    [SerializeField] private Kind kind;
    [SerializeField] private ItemDrop weapon;
    private ZNetView view;
    private Animator animator;
    private Transform muzzle;
    private Character target;
    private float nextScan;
    private int obstructionMask, attackTrigger;
    /// <summary>
    /// Reused buffers so scans and line-of-sight rays do not allocate each time.
    /// </summary>
    private readonly List<Character> nearby = new(24);
    private readonly RaycastHit[] obstacles = new RaycastHit[32];
    /// <summary>
    /// Crossbow reaches 28 m with a 3.4 s cooldown, Frost 22 m with 4.5 s, Ember 24 m with 5.1 s.
    /// </summary>
    private float Range => kind == Kind.Crossbow ? 28f : kind == Kind.Frost ? 22f : 24f;
    private float Cooldown => kind == Kind.Crossbow ? 3.4f : kind == Kind.Frost ? 4.5f : 5.1f;
    /// <summary>
    /// Mage kinds count as locked while ZoneSystem is missing.
    /// </summary>
    internal bool IsUnlocked => kind == Kind.Crossbow || ZoneSystem.instance &&
        ZoneSystem.instance.GetGlobalKey(kind == Kind.Frost ? "defeated_bonemass" : "defeated_dragon");

    internal static void Attach(GameObject prefab, Kind kind)
    {
        DvergrDefense defense = prefab.AddComponent<DvergrDefense>();
        defense.kind = kind;
        (string primary, string fallback) ids = WeaponIds(kind);
        // Falls back to the second id when the first is missing; with neither, weapon is null and
        // shots show only the tracer.
        GameObject item = DvergrContent.Find(ids.primary) ?? DvergrContent.Find(ids.fallback);
        defense.weapon = item ? item.GetComponent<ItemDrop>() : null;
        Piece piece = prefab.GetComponent<Piece>();
        piece.m_targetNonPlayerBuilt = true;
        piece.m_allowedInDungeons = false;
        if (prefab.TryGetComponent(out WearNTear wear))
        {
            wear.m_health = kind == Kind.Crossbow ? 460f : 560f;
            wear.m_noRoofWear = false;
        }
    }

    internal static (string, string) WeaponIds(Kind kind) => kind switch
    {
        Kind.Crossbow => ("DvergerArbalest", "CrossbowArbalest"),
        Kind.Frost => ("DvergerStaffIce", "StaffIceShards"),
        _ => ("DvergerStaffFire", "StaffFireball"),
    };

    private void Start()
    {
        view = GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return;
        animator = GetComponentInChildren<Animator>(true);
        if (animator)
        {
            DvergrPresentation.Stand(animator);
            muzzle = DvergrPresentation.FindPart(animator.transform, "r.hand");
            // The attack trigger is the Animator trigger whose name matches the weapon's attack
            // animation; it stays 0 when none matches, and OnShot then skips it.
            string animation = weapon ? weapon.m_itemData.m_shared.m_attack?.m_attackAnimation : null;
            foreach (AnimatorControllerParameter parameter in animator.parameters)
                if (parameter.type == AnimatorControllerParameterType.Trigger && parameter.name == animation)
                    attackTrigger = parameter.nameHash;
        }
        obstructionMask = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid",
            "terrain", "vehicle", "character", "character_net");
        view.Register<Vector3>(ShotRpc, OnShot);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    private static class RequireDefenderProgression
    {
        private static bool Prefix(Player __instance, Piece piece)
        {
            if (!piece || !piece.TryGetComponent(out DvergrDefense defense) || defense.IsUnlocked ||
                __instance.NoCostCheat()) return true;
            __instance.Message(MessageHud.MessageType.Center, defense.kind == Kind.Frost
                ? "Defeat Bonemass to hire Frost Mages." : "Defeat Moder to hire Ember Mages.");
            return false;
        }
    }

    internal static bool Hostile(Character character)
    {
        // Rules out dead, player, tamed and boss characters, friendly or neutral factions,
        // characters without BaseAI, and animals.
        if (!character || character.IsDead() || character.IsPlayer() || character.IsTamed() || character.IsBoss() ||
            character.GetFaction() is Character.Faction.Players or Character.Faction.AnimalsVeg or
                Character.Faction.Dverger or Character.Faction.PlayerSpawned or Character.Faction.TrainingDummy ||
            !character.TryGetComponent(out BaseAI ai) || ai is AnimalAI)
            return false;
        // A creature that has a Tameable component counts as hostile only while its AI is alerted.
        return !character.TryGetComponent(out Tameable _) || ai.IsAlerted();
    }

    private void Update()
    {
        if (!view || !view.IsValid()) return;
        ZDO zdo = view.GetZDO();
        if (animator)
        {
            DvergrPresentation.MaintainIdlePose(animator);
            // Every client turns the model toward the shared facing at 240 degrees per second,
            // defaulting to the piece's own yaw.
            float pose = zdo.GetFloat(Facing, transform.eulerAngles.y);
            animator.transform.rotation = Quaternion.RotateTowards(
                animator.transform.rotation, Quaternion.Euler(0f, pose, 0f), Time.deltaTime * 240f);
        }
        // Non-owners only animate; the owner stops firing while placement is pending, after a
        // refund, or while the kind is locked.
        if (!view.IsOwner() || Time.time < nextScan || DvergrBuildInvestment.IsPlacementPending(zdo) ||
            DvergrBuildInvestment.IsRefunded(zdo) || !IsUnlocked) return;
        nextScan = Time.time + 0.25f;
        // The current target is kept while still hittable, which avoids a fresh search every scan.
        if (!CanHit(target)) target = FindTarget();
        if (!target) return;
        Vector3 point = target.GetCenterPoint();
        Vector3 offset = point - transform.position;
        // Record the horizontal aiming pose even when the model cannot rotate
        // there yet, so the facing is not held back by the visible model.
        float bearing = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
        if (Mathf.Abs(Mathf.DeltaAngle(zdo.GetFloat(Facing, transform.eulerAngles.y), bearing)) > 1f)
            zdo.Set(Facing, bearing);
        // Fires only once the model points within 16 degrees of the bearing; without an animator
        // it fires at once.
        if (animator && Mathf.Abs(Mathf.DeltaAngle(animator.transform.eulerAngles.y, bearing)) > 16f) return;
        long tick = ZNet.instance.GetTime().Ticks;
        if (tick < zdo.GetLong(ReadyAt, 0L)) return;
        // The cooldown lives in the ZDO as network-time ticks, so a new owner inherits it; 3.4 s
        // becomes 34,000,000 ticks.
        zdo.Set(ReadyAt, tick + (long)(Cooldown * TimeSpan.TicksPerSecond));

        HitData hit = new() { m_point = point, m_dir = offset.normalized, m_ranged = true, m_pushForce = 5f };
        switch (kind)
        {
            case Kind.Crossbow: hit.m_damage.m_pierce = 46f; break;
            case Kind.Frost: hit.m_damage.m_frost = 68f; break;
            case Kind.Ember: hit.m_damage.m_fire = 86f; break;
        }
        target.Damage(hit);
        // Everybody includes this client, so the owner renders its own shot through OnShot as
        // well.
        view.InvokeRPC(ZNetView.Everybody, ShotRpc, point);
    }

    private Character FindTarget()
    {
        nearby.Clear();
        Character.GetCharactersInRange(transform.position, Range, nearby);
        Character best = null;
        // Starting at Range squared admits only candidates strictly inside range, and a later one
        // replaces the best only when strictly closer.
        float bestDistance = Range * Range;
        foreach (Character candidate in nearby)
        {
            float distance = (candidate.transform.position - transform.position).sqrMagnitude;
            if (distance >= bestDistance || !CanHit(candidate)) continue;
            bestDistance = distance;
            best = candidate;
        }
        return best;
    }

    private bool CanHit(Character candidate)
    {
        if (!Hostile(candidate) ||
            (candidate.transform.position - transform.position).sqrMagnitude > Range * Range)
            return false;
        Vector3 start = transform.position + Vector3.up * 1.26f;
        Vector3 toTarget = candidate.GetCenterPoint() - start;
        int count = Physics.RaycastNonAlloc(start, toTarget.normalized, obstacles, toTarget.magnitude,
            obstructionMask, QueryTriggerInteraction.Ignore);
        // A full buffer may mean hits were dropped, so the shot counts as blocked.
        if (count == obstacles.Length) return false;
        for (int i = 0; i < count; i++)
        {
            Collider collider = obstacles[i].collider;
            if (collider && collider.transform.IsChildOf(transform)) continue;
            // Own colliders are ignored; any other collider that does not belong to the candidate,
            // terrain or pieces included, blocks the shot.
            if (collider && collider.GetComponentInParent<Character>() != candidate) return false;
        }
        return true;
    }

    private void OnShot(long sender, Vector3 destination)
    {
        // Ignores shots not sent by the current owner, clients without a local player, and
        // destinations beyond range plus 3 m.
        if (!view || !view.IsValid() || sender != view.GetZDO().GetOwner() || !Player.m_localPlayer ||
            (destination - transform.position).sqrMagnitude > (Range + 3f) * (Range + 3f)) return;
        if (animator && attackTrigger != 0) animator.SetTrigger(attackTrigger);
        Vector3 start = muzzle ? muzzle.position : transform.position + Vector3.up * 1.15f;
        Vector3 toTarget = destination - start;
        // Guards LookRotation against a near-zero direction.
        if (toTarget.sqrMagnitude <= 0.001f) return;
        Quaternion rotation = Quaternion.LookRotation(toTarget);
        ItemDrop.ItemData.SharedData shared = weapon ? weapon.m_itemData.m_shared : null;
        shared?.m_startEffect.Create(start, rotation);
        shared?.m_attack?.m_startEffect.Create(start, rotation);
        shared?.m_triggerEffect.Create(start, rotation);
        shared?.m_attack?.m_triggerEffect.Create(start, rotation);

        // Without the shader the effects still play but no tracer is drawn.
        Shader shader = Shader.Find("Sprites/Default");
        if (!shader) return;
        if (!tracer) tracer = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        LineRenderer line = new GameObject("Dvergr shot").AddComponent<LineRenderer>();
        line.sharedMaterial = tracer;
        line.positionCount = 2;
        line.SetPositions(new[] { start, destination });
        line.startWidth = kind == Kind.Crossbow ? 0.035f : 0.095f;
        line.endWidth = 0.015f;
        line.startColor = kind == Kind.Crossbow ? new Color(0.94f, 0.78f, 0.45f, 0.92f)
            : kind == Kind.Frost ? new Color(0.65f, 0.90f, 1f, 0.94f)
            : new Color(1f, 0.55f, 0.18f, 0.96f);
        // The line fades to alpha 0.1 at its end and is removed after 0.17 s.
        line.endColor = new Color(line.startColor.r, line.startColor.g, line.startColor.b, 0.1f);
        Destroy(line.gameObject, 0.17f);
    }
}
