// Stand-in for the Unity engine's rendering, physics, animation and audio types, written from the plug-in's callers,
// not from the engine maker's code. These hold their values; nothing is drawn or simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 p) { Vector3 a = Vector3.Min(min, p), b = Vector3.Max(max, p); center = (a + b) * 0.5f; extents = (b - a) * 0.5f; }
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x; public float yMin => y; public float xMax => x + width; public float yMax => y + height;
    }

    public class Mesh : Object
    {
        List<Vector3> m_vertices = new List<Vector3>();
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; }
        public Rendering.IndexFormat indexFormat { get; set; }
        public void SetVertices(List<Vector3> v) { m_vertices = new List<Vector3>(v); RecalculateBounds(); }
        /// <summary>
        /// These setters store nothing in this stub, while Unity keeps normals, UVs and triangles
        /// on the mesh; only the vertices set through SetVertices are kept, and they only feed the
        /// bounds.
        /// </summary>
        public void SetNormals(List<Vector3> n) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetTriangles(List<int> triangles, int submesh) { }
        public void SetTriangles(int[] triangles, int submesh) { }
        public void RecalculateBounds()
        {
            if (m_vertices.Count == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Unlike Unity, which returns null for a shader it cannot find, this stub always returns a
        /// new Shader with the given name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1 }

    public class Texture2D : Texture
    {
        Color32[] m_pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; m_pixels = new Color32[width * height]; }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels32(Color32[] colors) => m_pixels = (Color32[])colors.Clone();
        /// <summary>
        /// This stub copies nothing, whereas Unity reads pixels from the active render target into
        /// the texture.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        // Reads the size from a PNG header; pixel data is not decoded.
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            // Unity's LoadImage also accepts JPG data, but this stub returns false for anything
            // whose first bytes are not PNG's.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            m_pixels = new Color32[width * height];
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture { width = width, height = height };
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        /// <summary>
        /// This stub draws nothing, whereas Unity copies the source texture into the destination.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; m_props = new Dictionary<string, object>(source.m_props); }
        public Shader shader { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => m_props.TryGetValue("_Color", out object c) ? (Color)c : Color.white; set => m_props["_Color"] = value; }
        public bool HasProperty(string name) => m_props.ContainsKey(name) || name == "_MainTex" || name == "_Color";
        public Texture GetTexture(string name) => m_props.TryGetValue(name, out object t) ? t as Texture : null;
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public void SetFloat(string name, float value) => m_props[name] = value;
        public void SetInt(string name, int value) => m_props[name] = value;
        public void SetColor(string name, Color value) => m_props[name] = value;
        readonly HashSet<string> m_keywords = new HashSet<string>();
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        float[] m_data;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, m_data, offsetSamples * channels, Math.Min(data.Length, m_data.Length - offsetSamples * channels)); return true; }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        // World box of the mesh's local bounds.
        public Bounds bounds
        {
            get
            {
                Mesh m = (this as SkinnedMeshRenderer)?.sharedMesh ?? GetComponent<MeshFilter>()?.sharedMesh;
                if (!m) return new Bounds(transform.position, Vector3.zero);
                Bounds l = m.bounds, w = new Bounds(transform.TransformPoint(l.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    w.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? l.max.x : l.min.x, (i & 2) != 0 ? l.max.y : l.min.y, (i & 4) != 0 ? l.max.z : l.min.z)));
                return w;
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public void BakeMesh(Mesh mesh) { if (sharedMesh) mesh.bounds = sharedMesh.bounds; }
    }
    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[0];
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, m_positions, Math.Min(positions.Length, m_positions.Length));
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
    }
    public struct LOD { public float screenRelativeTransitionHeight; public Renderer[] renderers; }
    public class LODGroup : Component
    {
        LOD[] m_lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public class Flare : Object { }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
        public Flare flare { get; set; }
    }

    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public RenderingPath renderingPath { get; set; }
        public bool allowHDR { get; set; }
        public bool useOcclusionCulling { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; }
        public float aspect { get; set; }
        public float nearClipPlane { get; set; }
        public float farClipPlane { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// This stub renders nothing, so a camera's target texture keeps whatever it held.
        /// </summary>
        public void Render() { }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.s_all.SelectMany(g => typeof(T) == typeof(GameObject) ? new Object[] { g } : g.m_components.ToArray()).OfType<T>().ToArray();
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }
    public class BoxCollider : Collider { public Vector3 center { get; set; } public Vector3 size { get; set; } = Vector3.one; }
    public class SphereCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; }
    public class CapsuleCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }

    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64 }
    public class Rigidbody : Component
    {
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        // No physics: the automatic values are the defaults that the holder started with.
        public void ResetCenterOfMass() => centerOfMass = Vector3.zero;
        public void ResetInertiaTensor() { inertiaTensor = Vector3.one; inertiaTensorRotation = Quaternion.identity; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public static class LayerMask
    {
        static readonly List<string> s_layers = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int NameToLayer(string name)
        {
            int i = s_layers.IndexOf(name);
            // Unlike Unity, which returns -1 for a layer name that is not defined, this stub
            // registers an unknown non-empty name as a new layer while fewer than 32 exist.
            if (i < 0 && !string.IsNullOrEmpty(name) && s_layers.Count < 32) { s_layers.Add(name); i = s_layers.Count - 1; }
            return i;
        }
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    // No physics is simulated. Rays test the world-space boxes around enabled colliders; layers are not told apart.
    public static class Physics
    {
        /// <summary>
        /// Mesh colliders and any collider type not matched below are tested as a unit box around
        /// the collider's position, not by their mesh as in Unity.
        /// </summary>
        static Bounds WorldBox(Collider c)
        {
            Vector3 center = Vector3.zero, size = Vector3.one;
            if (c is BoxCollider b) { center = b.center; size = b.size; }
            else if (c is SphereCollider s) { center = s.center; size = Vector3.one * (2f * s.radius); }
            else if (c is CapsuleCollider k) { center = k.center; size = new Vector3(2f * k.radius, k.height, 2f * k.radius); }
            Transform t = c.transform;
            var box = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(t.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1))));
            return box;
        }
        static bool Enter(Bounds box, Vector3 origin, Vector3 direction, out float distance)
        {
            float near = 0f, far = float.MaxValue;
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = direction[axis], min = box.min[axis], max = box.max[axis];
                if (Math.Abs(d) < 1e-6f) { if (o < min || o > max) return false; continue; }
                float a = (min - o) / d, b = (max - o) / d;
                near = Math.Max(near, Math.Min(a, b)); far = Math.Min(far, Math.Max(a, b));
                if (near > far) return false;
            }
            distance = near;
            return true;
        }
        static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, bool triggers)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (triggers || !c.isTrigger) && Enter(WorldBox(c), origin, direction, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = d, point = origin + direction * d, normal = -direction });
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            // Triggers are always skipped here, while Unity's Raycast hits them when the global
            // trigger query setting allows it, which is its default.
            List<RaycastHit> hits = Hits(origin, direction, maxDistance, false);
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            // UseGlobal is treated like Ignore here, unlike Unity, where it follows the global
            // trigger query setting.
            List<RaycastHit> hits = Hits(origin, direction, maxDistance, q == QueryTriggerInteraction.Collide);
            int count = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }
        /// <summary>
        /// Always false in this stub, whereas Unity reports any overlapping collider.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q) => false;
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter { public string name { get; set; } public AnimatorControllerParameterType type { get; set; } public int nameHash => Animator.StringToHash(name); }
    public class AnimationClip : Object { }
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }
    public class Avatar : Object { public bool isHuman { get; set; } }
    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        readonly HashSet<int> m_triggers = new HashSet<int>();
        public static int StringToHash(string name) { unchecked { int h = 17; foreach (char c in name) h = h * 31 + c; return h; } }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isInitialized => runtimeAnimatorController;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController ? runtimeAnimatorController.parameters : new AnimatorControllerParameter[0];
        public float GetFloat(int id) => m_floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetFloat(int id, float value) => m_floats[id] = value;
        public void SetTrigger(int id) => m_triggers.Add(id);
        public void Rebind() { m_floats.Clear(); m_triggers.Clear(); }
        /// <summary>
        /// This stub advances no state, so triggers stay set and no pose changes, unlike Unity.
        /// </summary>
        public void Update(float deltaTime) { }
    }

    public struct HumanPose { public Vector3 bodyPosition; public Quaternion bodyRotation; public float[] muscles; }
    /// <summary>
    /// This list is empty in this stub, whereas Unity lists every humanoid muscle, so poses here
    /// carry no muscle values.
    /// </summary>
    public static class HumanTrait { public static string[] MuscleName { get; } = new string[0]; }
    public class HumanPoseHandler : IDisposable
    {
        public void Dispose() { }
        HumanPose m_pose;
        public HumanPoseHandler(Avatar avatar, Transform root) { m_pose.muscles = new float[HumanTrait.MuscleName.Length]; m_pose.bodyRotation = Quaternion.identity; }
        public void GetHumanPose(ref HumanPose pose) { pose = m_pose; pose.muscles = (float[])m_pose.muscles.Clone(); }
        public void SetHumanPose(ref HumanPose pose) { m_pose = pose; m_pose.muscles = (float[])pose.muscles.Clone(); }
    }
}

namespace UnityEngine.Rendering
{
    public enum CullMode { Off, Front, Back }
    public enum IndexFormat { UInt16, UInt32 }
}
