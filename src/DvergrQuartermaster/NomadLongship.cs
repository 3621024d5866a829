/*
 * Builds an enlarged longship prefab at registration by cloning the native ship, scaling its hull,
 * adding two bench meshes with colliders, and seating NPC copies on them and by the mast. Register
 * uses every bench transform and mesh bound it creates to place the crew, and it destroys the
 * clone and stops if a later requirement fails. Crew copies lose their own network, piece, physics
 * and collider parts so they ride as plain children of the hull. The static bankOffset captured
 * here lets RemoteBankPosition and DeckPosition place hull-space points from a ship ZDO alone,
 * with no loaded instance.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster;

internal sealed class NomadLongship : MonoBehaviour
{
    internal const string Prefab = "Solrenia_DvergrNomadLongship";
    /// <summary>
    /// Applied to the root's localScale; Board divides each crew member's scale by it so they keep
    /// native size, and the ZDO helpers multiply hull-space offsets by it.
    /// </summary>
    private static readonly Vector3 HullScale = new Vector3(1.13f, 1.04f, 1.15f);
    private const float CrewBenchHeight = 0.7f;
    /// <summary>
    /// Static and shared by every ship; it stays zero until Register reaches the banker, so
    /// RemoteBankPosition returns the bare ship position before then.
    /// </summary>
    private static Vector3 bankOffset;
    /// <summary>
    /// Serialized so Instantiate of the prefab carries the banker and hold references over to each
    /// spawned ship.
    /// </summary>
    [SerializeField] private QuartermasterPiece banker;
    [SerializeField] private Container cargo;

    internal ZNetView View => GetComponent<ZNetView>();
    internal QuartermasterPiece Banker => banker;
    internal Container Cargo => cargo;

    internal static void Register()
    {
        GameObject source = DvergrContent.Find("VikingShip");
        // These three components are checked before cloning, so a missing source leaves no clone
        // behind.
        if (!source || !source!.GetComponent<Ship>() || !source!.GetComponent<Piece>() || !source!.GetComponent<WearNTear>())
        {
            Debug.LogWarning("[Dvergr Allies] The native Longship is missing. Nomad Longship could not register.");
            return;
        }

        GameObject root = DvergrContent.Clone(Prefab, source);
        Chair mast = root.GetComponentsInChildren<Chair>(true).FirstOrDefault(seat => seat.name == "mast");
        Container container = root.GetComponentInChildren<Container>(true);
        GameObject bench = DvergrContent.Find("piece_bench01");
        AnimationClip mastPose = NativeMastPose.FindClip();
        if (!mast || !container || !bench || !mastPose)
        {
            Debug.LogWarning("[Dvergr Allies] The expedition ship requires the native mast animation, timber benches, and hold.");
            DestroyImmediate(root);
            return;
        }

        // The scale is set before the benches are placed because SeatCrew converts through world
        // space and back; the same scale must be in place for those local seat positions to come
        // out right.
        root.transform.localScale = HullScale;
        // The two benches share height and z, mirror each other across the centerline in x, and
        // face opposite ways; a null from either is fatal below.
        Transform port = AddCrewBench(root.transform, bench.transform, -1.28f, 90f, out Bounds portBench);
        Transform starboard = AddCrewBench(root.transform, bench.transform, 1.28f, -90f, out Bounds starboardBench);
        if (!port || !starboard)
        {
            Debug.LogWarning("[Dvergr Allies] The timber bench mesh could not be loaded.");
            DestroyImmediate(root);
            return;
        }

        NomadLongship ship = root.AddComponent<NomadLongship>();
        ship.cargo = container;
        container.m_name = "Expedition cargo";
        // For example, a 4×2 hold becomes 6×4, and the description computed just after reports 24
        // slots.
        container.m_width += 2;
        container.m_height *= 2;
        // The hold reads the NomadLongship component added above.
        ExpeditionHold.Register(root);
        Piece piece = root.GetComponent<Piece>();
        piece.m_name = "Dvergr Expedition Longship";
        piece.m_description =
            $"A traveling base with {container.m_width * container.m_height} cargo slots, a shared Banker, Goods Merchant, Workbench, Forge, and Black Forge.";
        // No crafting station is needed, the hammer cannot remove the ship, and the 1600 Coins are
        // not returned.
        piece.m_craftingStation = null;
        piece.m_canBeRemoved = false;
        piece.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = DvergrContent.Find("Coins").GetComponent<ItemDrop>(), m_amount = 1600, m_recover = false }
        };
        root.AddComponent<DvergrBuildInvestment>();
        ExpeditionHull.Reinforce(root, source);
        ship.banker = SeatCrew(root, port, portBench, -1f, "Solrenia_DvergrQuartermaster", "Banker")
            .GetComponent<QuartermasterPiece>();
        // Recorded in unscaled hull-local space, which is why RemoteBankPosition scales it by
        // HullScale.
        bankOffset = ship.banker.transform.localPosition;
        SeatCrew(root, port, portBench, 1f, "Solrenia_DvergrCrafter", "Dvergr Crafter");
        SeatCrew(root, starboard, starboardBench, -1f, "Solrenia_DvergrSmith", "Dvergr Smith");
        SeatCrew(root, starboard, starboardBench, 1f, "Solrenia_DvergrMasterSmith", "Dvergr Master Smith");
        // The mast foot is taken into hull space so the merchant stands 0.74 toward negative x and
        // 0.32 toward negative z of it at bench height.
        Vector3 mastFoot = root.transform.InverseTransformPoint(mast!.transform.position);
        GameObject goodsMerchant = Board(root, "Solrenia_DvergrGoodsMerchant", "Goods Merchant",
            new Vector3(mastFoot.x - 0.74f, CrewBenchHeight, mastFoot.z - 0.32f), 0f);
        NativeMastPose.Configure(goodsMerchant.GetComponentInChildren<Animator>(true)!, mastPose!);
        ExpeditionShipArt.Dress(root.transform);
        DvergrContent.AddHammerPiece(root);
    }

    private static Transform AddCrewBench(Transform hull, Transform bench, float x, float yaw, out Bounds bounds)
    {
        // The holder is parented without keeping world position, so the x, height, z and yaw given
        // are hull-local; on mesh copy failure it is destroyed and null returned.
        GameObject instance = new GameObject("Expedition crew bench");
        Transform holder = instance.transform;
        holder.SetParent(hull, false);
        holder.localPosition = new Vector3(x, CrewBenchHeight, -4.75f);
        holder.localRotation = Quaternion.Euler(0f, yaw, 0f);
        holder.localScale = new Vector3(0.83f, 1f, 1f);
        if (!DvergrHolding.CopyMeshes(bench, holder, out bounds))
        {
            DestroyImmediate(instance);
            return null;
        }

        instance.layer = LayerMask.NameToLayer("piece");
        // The box matches the copied mesh bounds in the holder's space, and SeatCrew reads the
        // same bounds to find the seat top.
        BoxCollider collider = instance.AddComponent<BoxCollider>();
        collider.center = bounds.center;
        collider.size = bounds.size;
        return holder;
    }

    private static GameObject SeatCrew(GameObject ship, Transform bench, Bounds bounds, float end,
        string source, string name)
    {
        // Two seats per bench: end −1 or 1 moves 26% of the bench width from centre, so a 2‑unit
        // bench puts seats 0.52 either side, at the top of the bounds.
        Vector3 seat = bench.TransformPoint(bounds.center.x + end * bounds.size.x * 0.26f, bounds.max.y, bounds.center.z);
        // Lowered by HipHeight along the ship's up axis because RoggiSitting lifts the hip that
        // far above the root, which puts the hips on the bench top.
        Vector3 local = ship.transform.InverseTransformPoint(seat - ship.transform.up * RoggiSitting.HipHeight);
        Quaternion relative = Quaternion.Inverse(ship.transform.rotation) * bench.rotation;
        GameObject crewMember = Board(ship, source, name, local, relative.eulerAngles.y);
        Animator animator = crewMember.GetComponentInChildren<Animator>(true);
        if (animator)
        {
            // Set for every benched crew member, which keeps RoggiSitting from posing the arms in
            // the lap.
            animator!.gameObject.AddComponent<RoggiSitting>().HandsOccupied();
        }
        return crewMember;
    }

    private static GameObject Board(GameObject ship, string source, string name, Vector3 position, float yaw)
    {
        GameObject instance = Instantiate(DvergrContent.Find(source), ship.transform, false);
        instance.name = name;
        instance.transform.localPosition = position;
        instance.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        // With HullScale (1.13, 1.04, 1.15) this gives about (0.885, 0.962, 0.870), so the scaled
        // hull and this scale cancel in world size.
        instance.transform.localScale = new Vector3(
            1f / HullScale.x, 1f / HullScale.y, 1f / HullScale.z);
        // Only the hull keeps piece and ship behavior. Moving or destroying a crew member must not delete the ship as a whole.
        foreach (MonoBehaviour childBehaviour in instance.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (childBehaviour is ZNetView || childBehaviour is ZSyncTransform || childBehaviour is Piece ||
                childBehaviour is WearNTear || childBehaviour is DvergrBuildInvestment ||
                childBehaviour is Container || childBehaviour is EffectArea)
            {
                DestroyImmediate(childBehaviour);
            }
        }
        // Rigidbodies are removed as well, so only the hull's body moves the ship and crew follow
        // as children.
        foreach (Rigidbody body in instance.GetComponentsInChildren<Rigidbody>(true))
        {
            DestroyImmediate(body);
        }
        foreach (Collider childCollider in instance.GetComponentsInChildren<Collider>(true))
        {
            // Only a BoxCollider on the instance root survives, resized to a seated-body box;
            // every child collider and any non-box root collider is removed.
            if (childCollider.gameObject == instance && childCollider is BoxCollider box)
            {
                box.center = new Vector3(0f, 0.73f, 0.12f);
                box.size = new Vector3(0.68f, 1.19f, 0.78f);
            }
            else
            {
                DestroyImmediate(childCollider);
            }
        }
        return instance;
    }

    internal static bool IsCargo(Container container)
    {
        // True only for the exact container stored as cargo on the nearest parent NomadLongship;
        // other containers and null give false.
        if (!container)
        {
            return false;
        }
        NomadLongship ship = container!.GetComponentInParent<NomadLongship>();
        return ship != null && ship!.cargo == container;
    }

    internal static Vector3 RemoteBankPosition(ZDO ship)
    {
        // Same math as DeckPosition with bankOffset; e.g. an offset of (−1, 0.7, −4.75) scales to
        // (−1.13, 0.728, −5.4625) before rotation.
        return ship.GetPosition() + (ship.GetRotation() * Vector3.Scale(bankOffset, HullScale));
    }

    // A hull-space deck point in the world, from the ship ZDO alone, as TransformPoint gives it.
    internal static Vector3 DeckPosition(ZDO ship, Vector3 offset) =>
        ship.GetPosition() + (ship.GetRotation() * Vector3.Scale(offset, HullScale));

    /// <summary>
    /// Counts the six boss keys set in the world, capped at maximum − 1 and never below zero; e.g.
    /// maximum 4 with five bosses gives 3, maximum 0 gives 0.
    /// </summary>
    internal static int WorkshopBonus(int maximum)
    {
        if (!ZoneSystem.instance)
        {
            return 0;
        }
        string[] bosses = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen" };
        int completed = 0;
        foreach (string boss in bosses)
        {
            if (ZoneSystem.instance.GetGlobalKey(boss))
            {
                completed++;
            }
        }
        return Mathf.Min(completed, Mathf.Max(0, maximum - 1));
    }
}
