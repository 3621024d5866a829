using System;
using UnityEngine;

namespace DvergrQuartermaster;

/// <summary>Pose, costume, and shared social cues for settled Tenders.</summary>
internal static class DvergrPresentation
{
    /// <summary>
    /// Idle blend used when the animator has no DvergrHolding to supply one.
    /// </summary>
    private const float RelaxedIdle = 2f;
    private static readonly Vector3 VoiceOffset = Vector3.up * 1.1f;
    private static readonly int ForwardSpeed = Animator.StringToHash("forward_speed");
    private static readonly int Idle = Animator.StringToHash("idle");

    internal enum Role
    {
        Banker,
        Grower,
        Huntsman,
        TrophyTrader,
        GoodsTrader,
        Crafter,
        Smith,
        MasterSmith,
        Roggi,
        Guard,
        FrostMage,
        EmberMage
    }

    internal static void Stand(Animator animator)
    {
        // Unity null check, so destroyed animators are also skipped.
        if (!animator) return;

        // Keeps animation clips from moving the transform, so the character stays where it was
        // placed.
        animator.applyRootMotion = false;
        // Speed is only written when a controller is assigned, because there is no parameter to
        // set without one.
        if (animator.runtimeAnimatorController)
            animator.SetFloat(ForwardSpeed, 0);
    }

    internal static void MaintainIdlePose(Animator animator)
    {
        if (!animator || !animator.isInitialized || !animator.runtimeAnimatorController) return;

        float blend = animator.TryGetComponent(out DvergrHolding holding)
            ? holding.IdleBlend
            : RelaxedIdle;
        // Writes only on a real change, so calling this every frame leaves the animator alone
        // while the blend already matches.
        if (!Mathf.Approximately(animator.GetFloat(Idle), blend)) animator.SetFloat(Idle, blend);
    }

    internal static void PlayNativeVoice(Transform speaker)
    {
        QuartermasterPiece.Voice?.Create(speaker.position + VoiceOffset, speaker.rotation);
    }

    /// <summary>
    /// Armour, hair and tint come from the role; MasterSmith has no entry of its own and takes the
    /// fallback row.
    /// </summary>
    internal static void Dress(GameObject visual, VisEquipment rig, Role role)
    {
        (string armor, string hair, Color tint) = role switch
        {
            Role.Banker => ("DvergerSuitArbalest", "DvergerHairMale",
                new Color(0.55f, 0.69f, 1.00f)),
            Role.Grower => ("DvergerSuitSupport", "DvergerHairFemale_Redhair",
                new Color(0.74f, 1.00f, 0.65f)),
            Role.Huntsman => ("DvergerSuitArbalest", "DvergerHairMale_Redbeard",
                new Color(0.80f, 0.86f, 0.59f)),
            Role.TrophyTrader => ("DvergerSuitFire", "DvergerHairFemale",
                new Color(1.00f, 0.78f, 0.78f)),
            Role.GoodsTrader => ("DvergerSuitArbalest_Ashlands", "DvergerHairMale",
                new Color(1.00f, 0.86f, 0.59f)),
            Role.Crafter => ("DvergerSuitSupport", "DvergerHairFemale",
                new Color(0.79f, 0.87f, 0.94f)),
            Role.Smith => ("DvergerSuitArbalest", "DvergerHairMale",
                new Color(1.00f, 0.65f, 0.54f)),
            Role.Roggi => ("DvergerSuitArbalest_Ashlands", "DvergerHairMale_Redbeard",
                new Color(1.00f, 0.74f, 0.52f)),
            Role.Guard => ("DvergerSuitArbalest_Ashlands", "DvergerHairMale",
                new Color(0.90f, 0.80f, 0.61f)),
            Role.FrostMage => ("DvergerSuitIce", "DvergerHairFemale",
                new Color(0.68f, 0.88f, 1.00f)),
            Role.EmberMage => ("DvergerSuitFire", "DvergerHairMale_Redbeard",
                new Color(1.00f, 0.68f, 0.43f)),
            _ => ("DvergerSuitIce", "DvergerHairMale_Redbeard",
                new Color(0.64f, 0.61f, 0.88f))
        };

        // The body is found by name inside this visual, so a rig without a body model, or a visual
        // without a match, leaves the character undressed.
        SkinnedMeshRenderer body = rig && rig.m_bodyModel
            ? FindPart(visual.transform, rig.m_bodyModel.transform.name)
                ?.GetComponent<SkinnedMeshRenderer>()
            : null;
        if (!body) return;

        // Armour is tinted by role; hair keeps its stock colours under a white tint.
        Wear(visual.transform, body, rig, armor, tint);
        Wear(visual.transform, body, rig, hair, Color.white);

        // Roggi is dressed but given no held item.
        if (role != Role.Roggi) DvergrHolding.Fit(visual, rig, role);
    }

    /// <summary>
    /// Copies each "attach", "attach_skin" or "attach_X" child of the donor onto the matching bone
    /// of the visual; the donor itself is never changed.
    /// </summary>
    private static void Wear(Transform visual, SkinnedMeshRenderer body, VisEquipment rig,
        string id, Color tint)
    {
        GameObject donor = DvergrContent.Find(id);
        if (!donor) return;
        foreach (Transform item in donor.transform)
        {
            if (item.name != "attach" && !item.name.StartsWith("attach_", StringComparison.Ordinal))
                continue;

            // "attach_skin" is bound to the body's skeleton, "attach" goes under the helmet bone,
            // and "attach_X" goes under the part named X: "attach_hand" lands on "hand".
            bool skin = item.name == "attach_skin";
            Transform parent = skin
                ? body.transform.parent
                : FindPart(visual, item.name == "attach"
                    ? rig.m_helmet?.name
                    : item.name.Substring(7));
            // Parts whose target bone does not exist here are skipped.
            if (!parent) continue;

            Transform instance = UnityEngine.Object.Instantiate(item, parent, true);
            instance.name = $"{id} {item.name}";
            instance.localPosition = skin ? body.transform.localPosition : Vector3.zero;
            instance.localRotation = Quaternion.identity;
            if (donor.transform.Find("equipoffset") is { } offset)
            {
                instance.localPosition += offset.position;
                instance.localRotation *= offset.rotation;
            }

            // Scripts and colliders are stripped so the copy is visual only.
            foreach (MonoBehaviour script in instance.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(script);
            foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);

            if (skin)
                foreach (SkinnedMeshRenderer part in
                         instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Skinned pieces share the body's bones, so they deform with it.
                    part.rootBone = body.rootBone;
                    part.bones = body.bones;
                }

            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                // Each tinted material is a new copy, so shared stock materials keep their colour.
                // A white material under tint (0.55, 0.69, 1.00) comes out as exactly that tint.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; ++i)
                    if (materials[i] && materials[i].HasProperty("_Color"))
                        materials[i] = new Material(materials[i])
                        {
                            color = materials[i].color * tint
                        };
                renderer.sharedMaterials = materials;
            }
            // Donor children can be inactive, so the copy is switched on explicitly.
            instance.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Returns the first match in hierarchy order, including the root and inactive children, or
    /// null when nothing matches.
    /// </summary>
    internal static Transform FindPart(Transform root, string name)
    {
        foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            if (child.name == name) return child;
        return null;
    }

}
