/*
 * Dresses allied dwarf visuals by role and keeps their animators standing in an idle pose. Dress
 * picks a suit prefab, a hair prefab and a tint for the role, then finds the body's skinned mesh
 * by the rig's body model name. Wear copies each attach point of a content prefab onto a matching
 * part or onto the skin, stripping scripts and colliders and tinting materials. Stand and
 * MaintainIdlePose only write animator state, and PlayNativeVoice spawns the shared voice effect
 * above a speaker.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster
{
    internal static class DvergrPresentation
    {
        private static readonly Vector3 VoiceOffset = Vector3.up * 1.1f;
        /// <summary>
        /// Idle blend used when the animator has no DvergrHolding component.
        /// </summary>
        private const float RelaxedIdle = 2f;
        /// <summary>
        /// Hashed once so animator calls skip string lookups.
        /// </summary>
        private static readonly int ForwardSpeed = Animator.StringToHash("forward_speed");
        private static readonly int Idle = Animator.StringToHash("idle");

        internal enum Role
        {
            Banker, Grower, Huntsman, TrophyTrader, GoodsTrader,
            Crafter, Smith, MasterSmith, Roggi, Guard, FrostMage, EmberMage
        }

        internal static void Stand(Animator animator)
        {
            if (!animator) return;
            // Root motion is turned off before the controller check, so an animator without a
            // controller still stops moving itself.
            animator.applyRootMotion = false;
            if (!animator.runtimeAnimatorController) return;
            animator.SetFloat(ForwardSpeed, 0f);
        }

        internal static void MaintainIdlePose(Animator animator)
        {
            if (!animator || !animator.isInitialized || !animator.runtimeAnimatorController) return;
            float idle = animator.TryGetComponent(out DvergrHolding pose) ? pose.IdleBlend : RelaxedIdle;
            // Writes only on a real change: a current value of 2.0 against a target of 2 makes no
            // call.
            if (!Mathf.Approximately(animator.GetFloat(Idle), idle)) animator.SetFloat(Idle, idle);
        }

        internal static void PlayNativeVoice(Transform speaker)
        {
            if (QuartermasterPiece.Voice == null) return;
            QuartermasterPiece.Voice.Create(speaker.position + VoiceOffset, speaker.rotation, null, 1f, -1, default);
        }

        /// <summary>
        /// Roles without a case, such as MasterSmith, fall to the last arm and get the ice suit,
        /// red beard and violet tint.
        /// </summary>
        internal static void Dress(GameObject visual, VisEquipment rig, Role role)
        {
            (string suit, string hair, Color tint) = role switch
            {
                Role.Banker => ("DvergerSuitArbalest", "DvergerHairMale", new Color(0.55f, 0.69f, 1f)),
                Role.Grower => ("DvergerSuitSupport", "DvergerHairFemale_Redhair", new Color(0.74f, 1f, 0.65f)),
                Role.Huntsman => ("DvergerSuitArbalest", "DvergerHairMale_Redbeard", new Color(0.8f, 0.86f, 0.59f)),
                Role.TrophyTrader => ("DvergerSuitFire", "DvergerHairFemale", new Color(1f, 0.78f, 0.78f)),
                Role.GoodsTrader => ("DvergerSuitArbalest_Ashlands", "DvergerHairMale", new Color(1f, 0.86f, 0.59f)),
                Role.Crafter => ("DvergerSuitSupport", "DvergerHairFemale", new Color(0.79f, 0.87f, 0.94f)),
                Role.Smith => ("DvergerSuitArbalest", "DvergerHairMale", new Color(1f, 0.65f, 0.54f)),
                Role.Roggi => ("DvergerSuitArbalest_Ashlands", "DvergerHairMale_Redbeard", new Color(1f, 0.74f, 0.52f)),
                Role.Guard => ("DvergerSuitArbalest_Ashlands", "DvergerHairMale", new Color(0.9f, 0.8f, 0.61f)),
                Role.FrostMage => ("DvergerSuitIce", "DvergerHairFemale", new Color(0.68f, 0.88f, 1f)),
                Role.EmberMage => ("DvergerSuitFire", "DvergerHairMale_Redbeard", new Color(1f, 0.68f, 0.43f)),
                _ => ("DvergerSuitIce", "DvergerHairMale_Redbeard", new Color(0.64f, 0.61f, 0.88f))
            };
            // A missing rig, body model, part or renderer leaves the visual undressed.
            var body = rig && rig.m_bodyModel
                ? FindPart(visual.transform, rig.m_bodyModel.transform.name)?.GetComponent<SkinnedMeshRenderer>()
                : null;
            if (!body) return;
            Wear(visual.transform, body, rig, suit, tint);
            // A white tint multiplies material colors by one, so hair keeps its own colors.
            Wear(visual.transform, body, rig, hair, Color.white);
            // Roggi is dressed but not passed to DvergrHolding.Fit.
            if (role != Role.Roggi) DvergrHolding.Fit(visual, rig, role);
        }

        private static void Wear(Transform visual, SkinnedMeshRenderer body, VisEquipment rig, string id, Color tint)
        {
            var clothing = DvergrContent.Find(id);
            if (!clothing) return;
            foreach (Transform attached in clothing.transform)
            {
                // Only children named "attach" or starting with "attach_" are copied; all others
                // are ignored.
                if (attached.name != "attach" && !attached.name.StartsWith("attach_", StringComparison.Ordinal)) continue;
                bool skin = attached.name == "attach_skin";
                // Skin pieces go beside the body. "attach" goes under the part named like the
                // rig's helmet, and "attach_X" goes under the part named X. If there is no helmet,
                // the null name matches nothing and the piece is skipped.
                var parent = skin ? body.transform.parent : FindPart(visual,
                    attached.name == "attach"
                        ? rig.m_helmet?.name
                        : attached.name.Substring(7));
                if (!parent) continue;
                // The copy is placed under the parent, and its local pose is then set by hand
                // below.
                var copy = UnityEngine.Object.Instantiate(attached, parent, true);
                copy.name = id + " " + attached.name;
                // Skin pieces take the body's local position so they line up with it under the
                // same parent.
                copy.localPosition = skin ? body.transform.localPosition : Vector3.zero;
                copy.localRotation = Quaternion.identity;
                var offset = clothing.transform.Find("equipoffset");
                if (offset)
                {
                    copy.localPosition += offset.localPosition;
                    copy.localRotation *= offset.localRotation;
                }
                // Scripts and colliders are removed so the copy is only a visual.
                foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    UnityEngine.Object.DestroyImmediate(behaviour);
                foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(collider);
                // Skinned meshes are rebound to the body's root bone and bones so they deform with
                // the body's skeleton.
                if (skin)
                    foreach (var smr in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        smr.rootBone = body.rootBone;
                        smr.bones = body.bones;
                    }
                foreach (var renderer in copy.GetComponentsInChildren<Renderer>(true))
                {
                    // Each tinted material is cloned, so the source material keeps its color. For
                    // example, white times (1, 0.65, 0.54) gives (1, 0.65, 0.54).
                    var materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                        if (materials[i] && materials[i].HasProperty("_Color"))
                            materials[i] = new Material(materials[i]) { color = materials[i].color * tint };
                    renderer.sharedMaterials = materials;
                }
                copy.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Searches the root itself and all descendants, inactive ones included, in hierarchy
        /// order. It returns the first exact name match, or null.
        /// </summary>
        internal static Transform FindPart(Transform root, string name)
        {
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                if (transform.name == name) return transform;
            return null;
        }
    }
}
