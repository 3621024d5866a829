/*
 * Reinforce triples a hull's WearNTear health and attaches this component, which later overwrites
 * the hull body's mass properties. The first hull to start builds the stock copy. The measurement
 * is kept in static fields, so later hulls reuse it without building another copy.
 */
using System.Collections;
using UnityEngine;

namespace DvergrQuartermaster;

// Gives the reinforced hull the stock ship's centre of mass and inertia
// tensor, measured once from a hidden copy of the stock prefab.
internal sealed class ExpeditionHull : MonoBehaviour
{
    [SerializeField] private GameObject stockPrefab;
    private static Rigidbody stockShape;
    private static (Vector3 Center, Vector3 Tensor, Quaternion Rotation)?
        stockMassProperties;

    internal static void Reinforce(GameObject hull, GameObject original)
    {
        hull.GetComponent<WearNTear>().m_health =
            original.GetComponent<WearNTear>().m_health
            * 3f;
        hull.AddComponent<ExpeditionHull>().stockPrefab = original;
    }

    /// <summary>
    /// Waits one physics step and one frame so the copy's body has been simulated before its centre
    /// and tensor are read. Hulls starting together share the one copy, and the second HasValue
    /// check lets only the first of them measure and destroy it.
    /// </summary>
    private IEnumerator Start()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (!stockMassProperties.HasValue)
        {
            if (!stockShape) stockShape = CreateStockShape(stockPrefab);
            yield return new WaitForFixedUpdate();
            yield return null;
            if (stockShape && !stockMassProperties.HasValue)
            {
                stockShape.ResetCenterOfMass();
                stockShape.ResetInertiaTensor();
                stockMassProperties = (stockShape.centerOfMass,
                    stockShape.inertiaTensor,
                    stockShape.inertiaTensorRotation);
                Destroy(stockShape.gameObject);
                stockShape = null;
            }
        }
        if (!body || !stockMassProperties.HasValue) yield break;
        var (Center, Tensor, Rotation) = stockMassProperties.Value;
        body.centerOfMass = Center;
        body.inertiaTensor = Tensor;
        body.inertiaTensorRotation = Rotation;
    }

    // Build an inert, hidden copy of the stock ship far above the world
    // so its Rigidbody yields the stock centre of mass and inertia tensor.
    private static Rigidbody CreateStockShape(GameObject original)
    {
        GameObject holder = new("Longship stock collision geometry")
            { hideFlags = HideFlags.HideAndDontSave };
        // Because the holder is inactive, the copy is created inactive in the hierarchy, so its
        // behaviours are removed before they run. Unparenting keeps its world position.
        holder.SetActive(false);
        holder.transform.position = Vector3.up * 10000f;
        GameObject stock = Instantiate(original, holder.transform, false);
        foreach (MonoBehaviour behaviour in
            stock.GetComponentsInChildren<MonoBehaviour>(true))
            DestroyImmediate(behaviour);
        foreach (Renderer renderer in
            stock.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;
        Rigidbody body = stock.GetComponent<Rigidbody>();
        // Non-kinematic so the physics engine computes its mass properties from its colliders, and
        // without gravity so it stays in place.
        body.isKinematic = false;
        body.useGravity = false;
        stock.transform.SetParent(null, true);
        stock.hideFlags = HideFlags.HideAndDontSave;
        Destroy(holder);
        return body;
    }
}
