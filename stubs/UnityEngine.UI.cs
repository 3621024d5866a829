// Stand-in for the Unity engine's UI, layout and playables types, written from the plug-in's callers,
// not from the engine maker's code. Values are held; nothing is drawn or evaluated.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// anchoredPosition3D is plain localPosition in this stub. In Unity it is measured from the
        /// anchors' reference point, not from the parent's origin.
        /// </summary>
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }
        /// <summary>
        /// The rect comes from sizeDelta and pivot alone, because this stub has no anchors. In
        /// Unity the size also adds the span between anchorMin and anchorMax, so sizeDelta equals
        /// the size only when the anchors meet.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        // Bottom-left, top-left, top-right, bottom-right in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public class Canvas : Behaviour
    {
        public Canvas rootCanvas { get { Canvas root = this; for (Transform t = transform.parent; t != null; t = t.parent) { Canvas c = t.GetComponent<Canvas>(); if (c) root = c; } return root; } }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : Behaviour { public bool interactable { get; set; } = true; }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }
    public class InputField : Selectable { public string text { get; set; } = ""; }
    public class Text : Behaviour { public string text { get; set; } = ""; public RectTransform rectTransform => transform as RectTransform; }
    public class Scrollbar : Selectable { public float value { get; set; } }
    public class ScrollRect : Behaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool vertical { get; set; } = true;
        public bool horizontal { get; set; } = true;
        public Vector2 velocity { get; set; }
        public void StopMovement() => velocity = Vector2.zero;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.Playables
{
    public struct PlayableGraph
    {
        class State { public string name; public bool playing, destroyed; public List<object> outputs = new List<object>(); }
        State m_state;
        public static PlayableGraph Create(string name) => new PlayableGraph { m_state = new State { name = name } };
        public bool IsValid() => m_state != null && !m_state.destroyed;
        public bool IsPlaying() => IsValid() && m_state.playing;
        public void Play() => m_state.playing = true;
        public void Stop() => m_state.playing = false;
        public void Destroy() => m_state.destroyed = true;
        internal void AddOutput(object output) => m_state.outputs.Add(output);
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        public PlayableGraph graph; public AnimationClip clip;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { graph = graph, clip = clip };
    }

    public class AnimationPlayableOutput
    {
        public string name { get; private set; }
        public Animator target { get; private set; }
        public AnimationClipPlayable source { get; private set; }
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var o = new AnimationPlayableOutput { name = name, target = target };
            graph.AddOutput(o);
            return o;
        }
        public void SetSourcePlayable(AnimationClipPlayable playable) => source = playable;
    }
}
