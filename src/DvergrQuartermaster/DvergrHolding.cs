/*
 * Copies a role-specific tool's meshes onto a dvergr character model and bends its arms each frame
 * so the hands hold the copy. Fit picks the prefab and grip by role, builds a display transform
 * with CopyMeshes, scales it, and adds this component with the display's bounds and long axis.
 * LateUpdate calls Pose after the Animator has run. Pose uses two-bone Reach to place the hands:
 * it either swings a hand-parented tool toward a fixed direction, or sets a carried object between
 * both hands. Crossbow and Staff grips are never posed. PutDownTool removes both the display and
 * this component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
namespace DvergrQuartermaster
{
    sealed class DvergrHolding : MonoBehaviour
    {
        /// <summary>
        /// Caches one arm's bones, found by side prefix ("r" or "l"). A default instance has no
        /// bones and reports Valid as false.
        /// </summary>
        internal readonly struct Arm
        {
            readonly Transform upper, lower, hand, middle, thumb;
            /// <summary>
            /// Only the three chain bones are required; middle and thumb are optional because
            /// PalmUp checks them itself.
            /// </summary>
            internal bool Valid => upper && lower && hand;
            internal Transform Hand => hand;
            internal Transform Upper => upper;
            internal Arm(Transform model, string side)
            {
                upper = DvergrPresentation.FindPart(model, side + ".upperarm");
                lower = DvergrPresentation.FindPart(model, side + ".lowerarm");
                hand = DvergrPresentation.FindPart(model, side + ".hand");
                middle = DvergrPresentation.FindPart(model, side + ".middle1");
                thumb = DvergrPresentation.FindPart(model, side + ".thumb1");
            }
            /// <summary>
            /// Two-bone IK by the law of cosines. With an upper arm of 0.3, a forearm of 0.25 and a
            /// target 0.5 away, along = (0.09 - 0.0625 + 0.25) / 1.0 = 0.2775 and across =
            /// sqrt(0.09 - 0.077) ≈ 0.114, which places the elbow on the elbowHint side.
            /// </summary>
            internal void Reach(Vector3 wrist, Vector3 elbowHint)
            {
                Vector3 shoulder = upper.position;
                float upperLength = Vector3.Distance(shoulder, lower.position), foreLength = Vector3.Distance(lower.position, hand.position);
                Vector3 aim = wrist - shoulder;
                if (upperLength < 0.01f || foreLength < 0.01f || aim.sqrMagnitude < 0.00001f) return;
                // Clamping keeps the triangle solvable, so along and across stay real. A target
                // out of reach gives an almost straight arm pointing at it.
                float reach = Mathf.Clamp(aim.magnitude, Mathf.Abs(upperLength - foreLength) + 0.002f, upperLength + foreLength - 0.002f);
                Vector3 axis = aim.normalized, bend = Vector3.ProjectOnPlane(elbowHint - shoulder, axis).normalized;
                // If the hint lies on the shoulder-to-wrist line there is no bend plane, and the
                // arm is left as animated.
                if (bend.sqrMagnitude < 0.001f) return;
                float along = (upperLength * upperLength - foreLength * foreLength + reach * reach) / (2f * reach), across = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
                Vector3 elbow = shoulder + axis * along + bend * across;
                upper.rotation = Quaternion.FromToRotation(lower.position - shoulder, elbow - shoulder) * upper.rotation;
                // This must follow the upper rotation, because lower.position and hand.position
                // are read again after the upper bone has moved them.
                lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, shoulder + axis * reach - lower.position) * lower.rotation;
            }
            /// <summary>
            /// Builds the hand's current frame from the finger direction and the palm normal (the
            /// thumb cross product, flipped for the right hand). It then rotates the hand so the
            /// fingers face forward and the palm normal faces up.
            /// </summary>
            internal void PalmUp(Vector3 forward, Vector3 up, bool right)
            {
                if (!middle || !thumb) return;
                Vector3 fingers = middle.position - hand.position, palm = Vector3.Cross(fingers, thumb.position - hand.position) * (right ? -1f : 1f);
                if (fingers.sqrMagnitude < 0.000001f || palm.sqrMagnitude < 0.00000001f) return;
                hand.rotation = Quaternion.LookRotation(forward, up) * Quaternion.Inverse(Quaternion.LookRotation(fingers, palm)) * hand.rotation;
            }
        }
        enum Grip { HandTool, LongTool, Crossbow, Cashbox, Trophy, Timber, Staff }
        Arm right, left;
        [SerializeField] Grip grip;
        [SerializeField] Transform display, torso;
        /// <summary>
        /// All four values are in display-local space. shaftDirection is a signed unit axis, and
        /// supportGrip is a point on that axis.
        /// </summary>
        [SerializeField] Vector3 shaftDirection, supportGrip, meshCenter, meshExtents;
        Animator animator;

        internal float IdleBlend => grip == Grip.Crossbow ? 0f : 2f;

        internal void PutDownTool()
        {
            // The display is destroyed before the component so that its reference is still usable.
            if (display) DestroyImmediate(display.gameObject);
            DestroyImmediate(this);
        }

        /// <summary>
        /// size is the target length of the copy's longest bounds side. A size of 0 keeps the
        /// prefab's own scale.
        /// </summary>
        internal static void Fit(GameObject visual, VisEquipment rig, DvergrPresentation.Role role)
        {
            (string prefab, Grip grip, float size) = role switch
            {
                DvergrPresentation.Role.Banker => ("piece_chest_wood", Grip.Cashbox, 0.46f),
                DvergrPresentation.Role.Grower => ("Cultivator", Grip.LongTool, 0.92f),
                DvergrPresentation.Role.Huntsman or DvergrPresentation.Role.Guard => ("DvergerArbalest", Grip.Crossbow, 0f),
                DvergrPresentation.Role.FrostMage => ("DvergerStaffIce", Grip.Staff, 0f),
                DvergrPresentation.Role.EmberMage => ("DvergerStaffFire", Grip.Staff, 0f),
                DvergrPresentation.Role.TrophyTrader => ("TrophyDeer", Grip.Trophy, 0.62f),
                DvergrPresentation.Role.GoodsTrader => ("Wood", Grip.Timber, 0.67f),
                DvergrPresentation.Role.Crafter => ("Hammer", Grip.HandTool, 0.48f),
                DvergrPresentation.Role.Smith => ("MaceBronze", Grip.HandTool, 0.52f),
                _ => ("SledgeDemolisher", Grip.LongTool, 0.81f),
            };
            // Staff roles fall back to a second prefab name when the first is not found.
            GameObject tool = DvergrContent.Find(prefab) ?? (grip == Grip.Staff ? DvergrContent.Find(role == DvergrPresentation.Role.FrostMage ? "StaffIceShards" : "StaffFireball") : null);
            if (!tool || !rig.m_rightHand) return;

            Transform model = visual.transform;
            Arm rightArm = new(model, "r"), leftArm = new(model, "l");
            // Both arms must resolve even for one-handed grips, because Pose drives both.
            if (!rightArm.Valid || !leftArm.Valid) return;
            // Crossbow and staff prefer an attach_r.hand child and otherwise use "attach". When
            // neither exists, the tool root is copied instead.
            Transform source = (grip is Grip.Crossbow or Grip.Staff ? tool.transform.Find("attach_r.hand") : null) ?? tool.transform.Find("attach");
            Transform display = new GameObject("Held " + prefab).transform;
            bool makeWieldable = grip is Grip.HandTool or Grip.LongTool or Grip.Crossbow or Grip.Staff;
            // Wieldable grips ride on the right hand bone. The others sit under the model root and
            // are positioned only by Pose.
            display.SetParent(makeWieldable ? rightArm.Hand : model, false);
            Vector3 parentScale = display.parent.lossyScale;
            // Cancels the parent's world scale. For example, a parent lossyScale of 0.5 gives a
            // local scale of 2, so the copy starts at world size.
            display.localScale = new(1f / parentScale.x, 1f / parentScale.y, 1f / parentScale.z);
            // If no mesh was copied, the empty display is removed and no component is added.
            if (!CopyMeshes(source ? source : tool.transform, display, out Bounds shape)) { DestroyImmediate(display.gameObject); return; }
            if (size > 0f)
            {
                float longest = Mathf.Max(shape.size.x, shape.size.y, shape.size.z);
                // Example: with a longest side of 1.6 and a size of 0.8, the scale is halved. The
                // bounds stay valid in display space because the children scale with the display.
                if (longest > 0.001f) display.localScale *= size / longest;
            }

            DvergrHolding holding = visual.AddComponent<DvergrHolding>();
            holding.grip = grip;
            holding.display = display;
            holding.torso = DvergrPresentation.FindPart(model, "spine3");
            holding.meshCenter = shape.center;
            holding.meshExtents = shape.extents;
            Vector3 shapeSize = shape.size;
            // Picks the longest bounds axis. Ties favour y over x, and favour x or y over z. A
            // size of (0.1, 1.2, 0.2) gives axis 1.
            int axis = shapeSize.x > shapeSize.y ? 0 : 1;
            if (shapeSize.z > shapeSize[axis]) axis = 2;
            Vector3 shaft = Vector3.zero;
            // The sign points from the display origin toward the mesh centre along that axis.
            shaft[axis] = shape.center[axis] < 0f ? -1f : 1f;
            holding.shaftDirection = shaft;
            // For a length of 1.2 along +y, the support grip sits 0.312 up the shaft.
            holding.supportGrip = shaft * shapeSize[axis] * 0.26f;
        }

        //Lower LOD tiers are skipped so only the most detailed meshes are copied.
        internal static bool CopyMeshes(Transform source, Transform target, out Bounds bounds, Predicate<MeshRenderer> include = null)
        {
            bounds = default;
            bool copiedAny = false;
            // Collects the renderers of every LOD level above 0, then removes any that LOD 0 also
            // uses, so shared renderers are still copied.
            HashSet<Renderer> lowerLod = new();
            foreach (LODGroup group in source.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                for (int i = 1; i < lods.Length; i++) lowerLod.UnionWith(lods[i].renderers);
                if (lods.Length > 0) lowerLod.ExceptWith(lods[0].renderers);
            }
            foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
            {
                // Skips meshless filters, filters without a renderer, disabled renderers,
                // lower-LOD renderers and renderers that Utils.IsEnabledInheirarcy rejects
                // relative to source.
                if (!filter.sharedMesh || !filter.TryGetComponent(out MeshRenderer renderer) || !renderer.enabled || lowerLod.Contains(renderer) || !Utils.IsEnabledInheirarcy(renderer.gameObject, source.gameObject)) continue;
                if (include != null && !include(renderer)) continue;
                Transform child = new GameObject(filter.name).transform;
                child.SetParent(target, false);
                // Maps the filter's local space into source space, so each copy keeps its layout
                // relative to target.
                Matrix4x4 relative = source.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                child.localPosition = relative.GetColumn(3);
                child.localRotation = relative.rotation;
                child.localScale = relative.lossyScale;
                child.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                child.gameObject.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                Bounds local = filter.sharedMesh.bounds;
                Vector3 extents = local.extents;
                local.center = relative.MultiplyPoint3x4(local.center);
                // Transforms an axis-aligned box by using the absolute matrix entries, which gives
                // the box that encloses the rotated and scaled mesh bounds in source space.
                local.extents = new(Mathf.Abs(relative.m00) * extents.x + Mathf.Abs(relative.m01) * extents.y + Mathf.Abs(relative.m02) * extents.z,
                    Mathf.Abs(relative.m10) * extents.x + Mathf.Abs(relative.m11) * extents.y + Mathf.Abs(relative.m12) * extents.z,
                    Mathf.Abs(relative.m20) * extents.x + Mathf.Abs(relative.m21) * extents.y + Mathf.Abs(relative.m22) * extents.z);
                // The first mesh seeds the bounds; encapsulating into the default bounds would
                // wrongly include the origin.
                if (copiedAny) bounds.Encapsulate(local); else { bounds = local; copiedAny = true; }
            }
            return copiedAny;
        }

        void Start()
        {
            animator = GetComponent<Animator>();
            // Non-crossbow grips keep animating off-screen so that the bones Pose reads stay
            // current. This is skipped when there is no graphics device.
            if (animator && grip != Grip.Crossbow && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
        /// <summary>
        /// Running in LateUpdate lets Pose override the Animator's pose for this frame.
        /// </summary>
        void LateUpdate() { if (animator && animator.isInitialized && Player.m_localPlayer) Pose(); }

        internal void Pose()
        {
            switch (grip)
            {
                case Grip.Crossbow:
                case Grip.Staff:
                    return;
                default:
                    if (!torso || !display) return;
                    break;
            }
            // Arms are built lazily from this object and rebuilt if any required bone is lost.
            if (!right.Valid) right = new(transform, "r");
            if (!left.Valid) left = new(transform, "l");
            if (!right.Valid || !left.Valid) return;
            Transform body = transform;
            // The sign makes side point toward the right shoulder even on a mirrored model.
            // Mathf.Sign returns 1 when the dot product is 0.
            float shoulderSide = Mathf.Sign(Vector3.Dot(right.Upper.position - left.Upper.position, body.right));
            Vector3 side = body.right * shoulderSide, up = body.up, front = body.forward, chest = torso.position;
            Vector3 rightElbowHint = chest + side * 0.52f - up * 0.30f, leftElbowHint = chest - side * 0.52f - up * 0.30f;

            if (grip is Grip.HandTool or Grip.LongTool)
            {
                Vector3 rightHand = chest + side * 0.24f + front * 0.30f - up * (grip == Grip.HandTool ? 0.30f : 0.22f);
                right.Reach(rightHand, rightElbowHint);
                Vector3 weaponDirection = grip == Grip.LongTool ? -side * 0.88f + up * 0.42f + front * 0.19f : up * 0.87f + side * 0.30f + front * 0.23f;
                Vector3 currentShaft = display.TransformDirection(shaftDirection);
                // The display is a child of the hand, so rotating the hand swings the tool's shaft
                // onto weaponDirection.
                right.Hand.rotation = Quaternion.FromToRotation(currentShaft, weaponDirection) * right.Hand.rotation;
                if (grip == Grip.LongTool)
                {
                    // This is read after the right hand has turned, so the left hand follows the
                    // tool's current support point.
                    Vector3 leftHand = display.TransformPoint(supportGrip) - up * 0.035f - front * 0.05f;
                    left.Reach(leftHand, leftElbowHint);
                    left.PalmUp(front, up, false);
                }
                return;
            }

            Vector3 holdCenter = chest + front * 0.42f - up * (grip == Grip.Cashbox ? 0.33f : 0.28f);
            float offset = grip == Grip.Cashbox || grip == Grip.Trophy ? 0.115f : 0.17f;
            Vector3 rightHold = holdCenter + side * offset;
            Vector3 leftHold = holdCenter - side * offset;
            right.Reach(rightHold, rightElbowHint);
            right.PalmUp(front, up, true);
            left.Reach(leftHold, leftElbowHint);
            left.PalmUp(front, up, false);

            // Carried objects face along the body; a trophy is turned 180 degrees about up.
            display.rotation = grip == Grip.Trophy ? body.rotation * Quaternion.Euler(0f, 180f, 0f) : body.rotation;
            if (grip == Grip.Timber) display.rotation = Quaternion.FromToRotation(display.TransformDirection(shaftDirection), side) * display.rotation;
            // Projects the rotated box extents onto up. For an unrotated box with extents (0.2,
            // 0.1, 0.3) at unit scale, this gives 0.1.
            float halfHeight = Mathf.Abs(Vector3.Dot(up, display.TransformVector(Vector3.right * meshExtents.x))) + Mathf.Abs(Vector3.Dot(up, display.TransformVector(Vector3.up * meshExtents.y))) + Mathf.Abs(Vector3.Dot(up, display.TransformVector(Vector3.forward * meshExtents.z)));
            Vector3 hands = (left.Hand.position + right.Hand.position) * 0.5f + front * 0.065f;
            // Subtracting the transformed meshCenter positions the box centre rather than the
            // origin, so the box bottom rests 0.018 above the hands' midpoint, which is pushed
            // 0.065 forward.
            display.position = hands + up * (halfHeight + 0.018f) - display.TransformVector(meshCenter);
        }
    }
}
