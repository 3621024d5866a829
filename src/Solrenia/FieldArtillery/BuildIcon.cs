/*
 * Renders a prefab into a 128-pixel square sprite seen from a given rotation. It returns null when
 * there is no graphics device, nothing visible to draw, or the image comes out blank. Render
 * builds a temporary root high above the world and fills it with mesh copies whose materials are
 * swapped for Standard-shader versions. It then adds an orthographic camera and two directional
 * lights that see only the preview layer. The finally block restores the active render texture and
 * releases the root, the render target, the baked meshes and the converted materials, so only the
 * returned sprite and its texture outlive the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solrenia.FieldArtillery;

// Icons for build options are rendered live from the prefab. Its meshes are first copied into a detached
// preview on a separate layer, and only that preview is then drawn by a camera into a sprite.
internal static class BuildIcon
{
    private const int Resolution = 128;
    private const int PreviewLayer = 30; // generally unused Valheim mask bit
    private static readonly Vector3 PreviewPosition = Vector3.up * 600f;

    internal static Sprite Render(GameObject prefab, Quaternion angle)
    {
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            return null;

        GameObject root = new("Build icon preview");
        root.transform.position = PreviewPosition;
        List<Mesh> skinned = [];
        Dictionary<Material, Material> previewMaterials = [];
        Shader previewShader = Shader.Find("Standard");
        RenderTexture target = null, previous = RenderTexture.active;
        try
        {
            Bounds bounds = default;
            bool hasBounds = false;
            // Combined with each renderer's localToWorldMatrix, this gives the renderer's
            // placement relative to the prefab root, so the copies keep the prefab's layout
            // wherever the prefab sits in the world.
            Matrix4x4 worldToPrefab = prefab.transform.worldToLocalMatrix;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers, and ones under an inactive object inside the prefab, are
                // left out of both the image and the bounds.
                if (!renderer.enabled || !Utils.IsEnabledInheirarcy(renderer.gameObject, prefab)) continue;

                Mesh mesh;
                if (renderer is SkinnedMeshRenderer skinnedRenderer && skinnedRenderer.sharedMesh)
                {
                    mesh = new Mesh();
                    // Skinned meshes are baked into a new mesh in their current pose, and these
                    // meshes are tracked so the finally block destroys them.
                    skinnedRenderer.BakeMesh(mesh);
                    skinned.Add(mesh);
                }
                else if (renderer is MeshRenderer)
                    mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                else
                    continue;

                if (!mesh) continue;

                GameObject copy = new(renderer.name) { layer = PreviewLayer };
                copy.transform.SetParent(root.transform, false);
                Matrix4x4 local = worldToPrefab * renderer.localToWorldMatrix;
                // Column 3 of the matrix holds the translation.
                copy.transform.localPosition = local.GetColumn(3);
                copy.transform.localRotation = local.rotation;
                copy.transform.localScale = local.lossyScale;
                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer meshRenderer = copy.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterials = renderer.sharedMaterials.Select(PreviewMaterial).ToArray();
                meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
                meshRenderer.receiveShadows = false;
                // Bounds come from the placed copies in world space, so they surround the preview
                // rather than the prefab.
                if (hasBounds) bounds.Encapsulate(meshRenderer.bounds);
                else
                {
                    bounds = meshRenderer.bounds;
                    hasBounds = true;
                }
            }
            // No drawable mesh was found, so there is nothing to frame.
            if (!hasBounds) return null;

            GameObject cameraObject = new("Icon camera");
            cameraObject.transform.SetParent(root.transform, false);
            Camera camera = cameraObject.AddComponent<Camera>();
            // The camera stays disabled so it draws only on the explicit Render call below.
            camera.enabled = false;
            camera.renderingPath = RenderingPath.Forward;
            camera.allowHDR = false;
            camera.useOcclusionCulling = false;
            camera.orthographic = true;
            // The half-height covers the sphere enclosing the bounds with a 3% margin, so any
            // rotation fits; extents of magnitude 1 give a size of 1.03.
            camera.orthographicSize = Mathf.Max(0.1f, bounds.extents.magnitude * 1.03f);
            camera.aspect = 1f;
            // The camera backs off along the view direction by 4 plus twice the radius, and a far
            // plane at twice that distance keeps the whole object inside. Radius 1 gives distance
            // 6 and far plane 12.
            float distance = 4f + bounds.extents.magnitude * 2f;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = distance * 2f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            // A transparent background leaves alpha at 0 wherever the object does not cover a
            // pixel.
            camera.backgroundColor = Color.clear;
            camera.cullingMask = 1 << PreviewLayer;
            camera.transform.SetPositionAndRotation(bounds.center - angle * Vector3.forward * distance, angle);
            Light(-35f, 38f, new Color(1f, 0.91f, 0.8f), 1.2f);
            Light(20f, -125f, new Color(0.74f, 0.85f, 1f), 0.7f);

            target = RenderTexture.GetTemporary(Resolution, Resolution, 24, RenderTextureFormat.ARGB32);
            camera.targetTexture = target;
            camera.Render();
            // ReadPixels reads from the active render texture, so the target is made active here
            // and the previous one is restored in finally.
            RenderTexture.active = target;
            Texture2D texture = new(Resolution, Resolution, TextureFormat.RGBA32, false)
            { name = prefab.name + " build icon" };
            texture.ReadPixels(new Rect(0f, 0f, Resolution, Resolution), 0, 0);
            // If no pixel has alpha above 48 of 255, the render counts as empty and the texture is
            // destroyed instead of returned.
            if (Array.FindIndex(texture.GetPixels32(), pixel => pixel.a > 48) < 0)
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            // Uploads the pixels and drops the CPU-side copy, so the texture is no longer readable
            // afterwards.
            texture.Apply(false, true);
            Sprite icon = Sprite.Create(texture, new Rect(0f, 0f, Resolution, Resolution), Vector2.one * 0.5f);
            icon.name = prefab.name;
            return icon;
        }
        finally
        {
            RenderTexture.active = previous;
            UnityEngine.Object.DestroyImmediate(root);
            if (target) RenderTexture.ReleaseTemporary(target);
            foreach (Mesh mesh in skinned) UnityEngine.Object.DestroyImmediate(mesh);
            foreach (Material material in previewMaterials.Values) UnityEngine.Object.DestroyImmediate(material);
        }

        Material PreviewMaterial(Material source)
        {
            // Without a source or the Standard shader, the original material is used unchanged. It
            // never enters the cache, so finally never destroys it.
            if (!source || !previewShader) return source;
            // Cached by source, so a material shared by several renderers is converted once.
            if (previewMaterials.TryGetValue(source, out Material converted)) return converted;

            converted = new Material(previewShader)
            {
                mainTexture = source.mainTexture,
                color = source.HasProperty("_Color") ? source.color : Color.white,
            };
            converted.SetFloat("_Glossiness", 0.15f);
            // Culling off draws back faces as well as front faces.
            converted.SetInt("_Cull", (int)CullMode.Off);
            previewMaterials.Add(source, converted);
            return converted;
        }

        void Light(float pitch, float yaw, Color tint, float intensity)
        {
            GameObject light = new("Icon light");
            light.transform.SetParent(root.transform, false);
            // The light direction is relative to the view rotation, so the lit side stays the same
            // whatever angle is requested.
            light.transform.rotation = angle * Quaternion.Euler(pitch, yaw, 0f);
            Light lightComponent = light.AddComponent<Light>();
            lightComponent.type = LightType.Directional;
            lightComponent.shadows = LightShadows.None;
            lightComponent.cullingMask = 1 << PreviewLayer;
            lightComponent.color = tint;
            lightComponent.intensity = intensity;
        }
    }
}
