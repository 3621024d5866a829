using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DvergrQuartermaster;

/// <summary>A longship hull with tripled health and the stock hull's mass properties.</summary>
internal sealed class ExpeditionHull : MonoBehaviour
{
    [SerializeField] private GameObject stockPrefab;
    /// <summary>
    /// Shared by all hulls, so the stock clone is built and measured only once.
    /// </summary>
    private static Rigidbody stockShape;
    private static (Vector3, Vector3, Quaternion)? stockMassProperties;

    internal static void Reinforce(GameObject hull, GameObject original)
    {
        // Triples the stock health: 1000 becomes 3000.
        hull.GetComponent<WearNTear>().m_health = original.GetComponent<WearNTear>().m_health * 3f;
        hull.AddComponent<ExpeditionHull>().stockPrefab = original;
    }

    private IEnumerator Start()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        // Measure the stock hull once, in a hidden prefab clone; every hull then
        // inherits the same centre of mass and inertia tensor.
        if (!stockMassProperties.HasValue)
        {
            if (!stockShape) stockShape = CreateStockShape(stockPrefab);
            // Waits for a physics step and then a frame, so the clone's colliders are registered
            // before its mass is recomputed.
            yield return new WaitForFixedUpdate();
            yield return null;

            // Re-checked because another hull waiting at the same time may already have measured
            // and destroyed the clone.
            if (stockShape && !stockMassProperties.HasValue)
            {
                stockShape.ResetCenterOfMass();
                stockShape.ResetInertiaTensor();
                stockMassProperties = (stockShape.centerOfMass, stockShape.inertiaTensor,
                    stockShape.inertiaTensorRotation);
                Destroy(stockShape.gameObject);
                stockShape = null;
            }
        }

        // If measuring failed, this hull keeps its own computed mass properties.
        if (stockMassProperties is not { } mass) yield break;
        body.centerOfMass = mass.Item1;
        body.inertiaTensor = mass.Item2;
        body.inertiaTensorRotation = mass.Item3;
    }

    private static Rigidbody CreateStockShape(GameObject original)
    {
        GameObject holder = new("Longship stock collision geometry")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        // Inactive holder, so the clone is created inactive and its scripts are gone before it
        // ever runs.
        holder.SetActive(false);
        // Far above the world, out of reach of play.
        holder.transform.position = Vector3.up * 10000f;

        GameObject clone = Instantiate(original, holder.transform, false);
        foreach (MonoBehaviour script in clone.GetComponentsInChildren<MonoBehaviour>(true))
            DestroyImmediate(script);
        foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;

        Rigidbody body = clone.GetComponent<Rigidbody>();
        // Non-kinematic so physics computes its mass, and no gravity so it stays put.
        body.isKinematic = false;
        body.useGravity = false;
        clone.transform.SetParent(null, true);
        clone.hideFlags = HideFlags.HideAndDontSave;
        // The clone was unparented first, so only the empty holder is destroyed.
        Destroy(holder);
        return body;
    }
}
