/*
 * Plays the player's "Hold The Mast" clip on another humanoid and shows it mirrored left to right.
 * Configure strips the target Animator of its controller and attaches this component; OnEnable
 * then builds a PlayableGraph that drives the Animator with the clip. Each LateUpdate reads the
 * resulting human pose, swaps every Left/Right muscle pair, flips sideways muscles and the body's
 * sideways position and rotation, and writes the pose back. OnDisable tears down the graph and the
 * pose handler.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Animations;

namespace DvergrQuartermaster;

internal sealed class NativeMastPose : MonoBehaviour
{
    [SerializeField] private AnimationClip clip;
    private PlayableGraph graph;
    private HumanPoseHandler handler;
    private HumanPose pose;
    private float[] samples;
    /// <summary>
    /// Per muscle index: the index of its mirrored counterpart, and whether its value changes sign
    /// when mirrored (unsided muscles whose names end in Left-Right).
    /// </summary>
    private static readonly string[] Muscles = HumanTrait.MuscleName;
    private static readonly int[] Opposite = Muscles.Select(MirroredMuscle).ToArray();
    private static readonly bool[] Reverse = Muscles.Select(name =>
        name.EndsWith("Left-Right", StringComparison.Ordinal) && !name.StartsWith("Left ", StringComparison.Ordinal) &&
        !name.StartsWith("Right ", StringComparison.Ordinal)).ToArray();

    /// <summary>
    /// Returns the clip from the Player prefab's animator controller, or null if the prefab, its
    /// Animator or the clip is missing.
    /// </summary>
    internal static AnimationClip FindClip()
    {
        GameObject player = DvergrContent.Find("Player");
        Animator animator = player ? player.GetComponentInChildren<Animator>(true) : null;
        return animator ? animator.runtimeAnimatorController.animationClips
            .FirstOrDefault(source => source.name == "Hold The Mast") : null;
    }
    /// <summary>
    /// Drops any held tool, removes the controller so only the graph drives the Animator, and keeps
    /// animating while off-screen.
    /// </summary>
    internal static void Configure(Animator animator, AnimationClip clip)
    {
        if (animator.TryGetComponent(out DvergrHolding holding)) holding.PutDownTool();
        animator.runtimeAnimatorController = null;
        animator.applyRootMotion = false;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        animator.gameObject.AddComponent<NativeMastPose>().clip = clip;
    }

    private void OnEnable()
    {
        Animator animator = GetComponent<Animator>();
        // Needs a clip, a humanoid avatar and a real graphics device; otherwise no handler is made
        // and LateUpdate does nothing.
        if (!clip || !animator.avatar || !animator.avatar.isHuman ||
            SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        handler = new HumanPoseHandler(animator.avatar, animator.transform);
        samples = new float[Muscles.Length];
        graph = PlayableGraph.Create("Dvergr Hold The Mast");
        AnimationClipPlayable playable = AnimationClipPlayable.Create(graph, clip);
        AnimationPlayableOutput.Create(graph, "Mast", animator).SetSourcePlayable(playable);
        graph.Play();
    }

    private void LateUpdate()
    {
        if (handler == null || !Player.m_localPlayer) return;
        handler.GetHumanPose(ref pose);
        if (pose.muscles == null || pose.muscles.Length != samples.Length) return;
        // The copy lets each mirrored muscle read its counterpart's value before any swap
        // overwrites it.
        Array.Copy(pose.muscles, samples, samples.Length);
        for (int i = 0; i < samples.Length; i++)
            pose.muscles[i] = samples[Opposite[i]] * (Reverse[i] ? -1f : 1f);
        // Mirroring across the side-to-side axis negates the x position and the y and z parts of
        // the body rotation.
        pose.bodyPosition.x = -pose.bodyPosition.x;
        Quaternion rotation = pose.bodyRotation;
        pose.bodyRotation = new Quaternion(rotation.x, -rotation.y, -rotation.z, rotation.w);
        handler.SetHumanPose(ref pose);
    }

    private void OnDisable()
    {
        if (graph.IsValid()) graph.Destroy();
        handler?.Dispose();
        handler = null;
    }
    /// <summary>
    /// Maps "Left X" to the index of "Right X" and back; unsided muscles, or sides with no
    /// counterpart, map to themselves.
    /// </summary>
    private static int MirroredMuscle(string name, int index)
    {
        string other = name.StartsWith("Left ", StringComparison.Ordinal) ? "Right " + name[5..] :
            name.StartsWith("Right ", StringComparison.Ordinal) ? "Left " + name[6..] : name;
        int opposite = Array.IndexOf(Muscles, other);
        return opposite < 0 ? index : opposite;
    }
}
