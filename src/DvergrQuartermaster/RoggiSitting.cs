/*
 * Forces a seated pose on a humanoid rig in LateUpdate, after animation has run. Bones are found
 * by name once in Start. Each frame the hip is placed HipHeight above the root, each leg bone is
 * turned toward a fixed direction, and unless hands are occupied both arms reach to the lap, palms
 * up.
 */
using UnityEngine;

namespace DvergrQuartermaster;

[DefaultExecutionOrder(-20)]
internal sealed class RoggiSitting : MonoBehaviour
{
    [SerializeField] private bool handsOccupied;
    internal void HandsOccupied() { handsOccupied = true; }
    /// <summary>
    /// NomadLongship lowers crew by this same value so their hips land on the bench top.
    /// </summary>
    internal const float HipHeight = 0.5f;
    private Transform hip;
    private Leg left;
    private Leg right;
    private DvergrHolding.Arm leftArm;
    private DvergrHolding.Arm rightArm;

    private void Start()
    {
        Transform Find(string name) => DvergrPresentation.FindPart(transform, name);
        hip = Find("hip");
        left = new Leg(Find("l.upperleg"), Find("l.lowerleg"), Find("l.foot"), Find("l.footfront"));
        right = new Leg(Find("r.upperleg"), Find("r.lowerleg"), Find("r.foot"), Find("r.footfront"));
        leftArm = new DvergrHolding.Arm(transform, "l");
        rightArm = new DvergrHolding.Arm(transform, "r");

        // The original update can cull this visual.
        if (TryGetComponent(out Animator animator))
        {
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
    }

    private void LateUpdate()
    {
        // Skipped without a hip bone or with no local player, so nothing is posed where no local
        // player exists.
        if (!hip || !Player.m_localPlayer)
        {
            return;
        }
        Vector3 up = transform.up;
        Vector3 forward = transform.forward;
        hip.position = transform.position + up * HipHeight - forward * 0.04f;
        left.Sit(forward, up);
        right.Sit(forward, up);

        if (handsOccupied || !leftArm.Valid || !rightArm.Valid)
        {
            return;
        }
        // The sign keeps side pointing from left arm to right arm even if the rig's right arm lies
        // toward the negative local right axis.
        Vector3 side = transform.right * Mathf.Sign(Vector3.Dot(rightArm.Upper.position - leftArm.Upper.position, transform.right));
        // Hands meet 0.19 either side of a lap point 0.28 ahead of and 0.095 above the hip, with
        // second points 0.49 out and 0.25 up.
        Vector3 lap = hip.position + forward * 0.28f + up * 0.095f;
        rightArm.Reach(lap + side * 0.19f, hip.position + side * 0.49f + up * 0.25f);
        leftArm.Reach(lap - side * 0.19f, hip.position - side * 0.49f + up * 0.25f);
        rightArm.PalmUp(forward, -up, true);
        leftArm.PalmUp(forward, -up, false);
    }

    private readonly struct Leg
    {
        private readonly Transform upper;
        private readonly Transform lower;
        private readonly Transform foot;
        private readonly Transform toe;

        public Leg(Transform upper, Transform lower, Transform foot, Transform toe)
        {
            this.upper = upper;
            this.lower = lower;
            this.foot = foot;
            this.toe = toe;
        }

        internal void Sit(Vector3 forward, Vector3 up)
        {
            if (!upper || !lower || !foot || !toe)
            {
                return;
            }
            // Each bone is rotated so the direction to its child follows a target: thigh forward
            // and slightly down, shin down and slightly forward, foot along forward. The parent
            // goes first because turning it moves the child positions read next.
            upper.rotation = Quaternion.FromToRotation(
                lower.position - upper.position, forward - up * 0.15f) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(
                foot.position - lower.position, -up + forward * 0.16f) * lower.rotation;
            foot.rotation = Quaternion.FromToRotation(toe.position - foot.position, forward) * foot.rotation;
        }
    }
}
