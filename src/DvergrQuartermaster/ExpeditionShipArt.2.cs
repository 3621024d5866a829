using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DvergrQuartermaster;

/// <summary>A native longship dressed in recognisably Mistlands timber, with standing lanterns.</summary>
internal static class ExpeditionShipArt
{
    private const int GrainWidth = 128;
    private const int GrainHeight = 256;

    internal static void Dress(Transform hull)
    {
        // With no graphics device there is nothing to blit or read back, so restaining is skipped;
        // lanterns are still added.
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            ApplyTimber(hull);
        AddLanterns(hull);
    }

    private static void ApplyTimber(Transform hull)
    {
        GameObject donor = DvergrContent.Find("dvergrprops_wood_beam");
        Material stock = donor
            ? donor.GetComponentsInChildren<MeshRenderer>(true)
                .SelectMany(renderer => renderer.sharedMaterials)
                .FirstOrDefault(material => material && material.name == "DvergrTownPieces_Mat")
            : null;
        if (!stock || !stock.mainTexture)
        {
            Debug.LogWarning("[Dvergr Allies] The native Mistlands timber material is missing.");
            return;
        }

        // Samples a patch of the stock atlas into a 128x256 grain tile: 44.5% of its width and 97%
        // of its height, starting at UV (0.014, 0.015).
        Color32[] grain = ReadTexture(stock.mainTexture, GrainWidth, GrainHeight,
            new Vector2(0.445f, 0.97f), new Vector2(0.014f, 0.015f));
        // Each source material is copied once and each texture stained once, and the results are
        // shared by every renderer that uses them.
        Dictionary<Material, Material> copies = new();
        Dictionary<Texture, Texture2D> stained = new();

        foreach (MeshRenderer renderer in hull.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Crew-bench renderers are restained whatever their material name.
            bool bench = renderer.transform.parent?.name == "Expedition crew bench";

            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; ++i)
            {
                Material material = materials[i];
                if (!material || !material.HasProperty("_MainTex") || !material.mainTexture)
                    continue;
                if (!bench && !UsesTimber(renderer, material)) continue;

                if (!copies.TryGetValue(material, out Material dressed))
                {
                    Texture source = material.mainTexture;
                    if (!stained.TryGetValue(source, out Texture2D timber))
                    {
                        timber = StainTimber(source, grain);
                        stained.Add(source, timber);
                    }

                    dressed = new Material(material)
                    {
                        name = "Mistlands timber on " + material.name,
                        mainTexture = timber
                    };
                    copies.Add(material, dressed);
                }
                materials[i] = dressed;
            }
            renderer.sharedMaterials = materials;
        }
    }

    private static bool UsesTimber(Renderer renderer, Material stock) => stock.name switch
    {
        "ship" or "ship_worn" => renderer.name is "hull" or "mast",
        "ship_wood" or "ship_hatch" or "ship_wood_worn" or "worn_shipplank" => true,
        "smallboat" => renderer.name == "Rudder",
        _ => false
    };

    private static Texture2D StainTimber(Texture stock, Color32[] grain)
    {
        int width = stock.width, height = stock.height;
        // Read through the GPU at full size, so the stock texture need not be CPU-readable.
        Color32[] source = ReadTexture(stock, width, height, Vector2.one, Vector2.zero);
        for (int y = 0; y < height; ++y)
        {
            // The grain tiles over the target: pixel (300, 520) takes grain (44, 8).
            int stockRow = (y % GrainHeight) * GrainWidth;
            int row = y * width;
            for (int x = 0; x < width; ++x)
            {
                Color32 input = source[row + x];
                Color32 timber = grain[stockRow + x % GrainWidth];
                // Brightness uses Rec. 601 luma weights.
                float brightness = (input.r * 0.299f + input.g * 0.587f + input.b * 0.114f) / 255f;
                float lighting = Mathf.Lerp(0.19f, 1.40f, brightness);

                // Moves 62% of the way toward grain scaled by brightness, clamped because lighting
                // goes up to 1.40. With rock 100, wood 200 and brightness 1 you get 100 + 0.62 *
                // 180 = 212; rock and wood at 255 would give 318, which is clamped to 255. Alpha
                // is kept.
                byte Stain(byte rock, byte wood) => (byte)Mathf.Clamp(Mathf.RoundToInt(
                    Mathf.Lerp(rock, wood * lighting, 0.62f)), 0, 255);
                source[row + x] = new Color32(Stain(input.r, timber.r),
                    Stain(input.g, timber.g), Stain(input.b, timber.b), input.a);
            }
        }

        Texture2D result = new(width, height, TextureFormat.RGBA32, true)
        {
            name = "Dvergr Town timber over " + stock.name,
            wrapMode = stock.wrapMode,
            filterMode = stock.filterMode,
            anisoLevel = stock.anisoLevel
        };
        result.SetPixels32(source);
        // Rebuilds mipmaps, then drops the CPU copy of the pixels.
        result.Apply(true, true);
        return result;
    }

    private static Color32[] ReadTexture(Texture source, int width, int height,
        Vector2 scale, Vector2 offset)
    {
        RenderTexture target = RenderTexture.GetTemporary(width, height, 0,
            RenderTextureFormat.ARGB32);
        // The active render target is restored and the temporaries released even if the blit or
        // readback throws.
        RenderTexture previous = RenderTexture.active;
        Texture2D readback = new(width, height, TextureFormat.RGBA32, false);
        try
        {
            Graphics.Blit(source, target, scale, offset);
            RenderTexture.active = target;
            readback.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            return readback.GetPixels32();
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            UnityEngine.Object.Destroy(readback);
        }
    }

    private static void AddLanterns(Transform hull)
    {
        GameObject donor = DvergrContent.Find("dvergrprops_lantern_standing");
        GameObject pole = DvergrContent.Find("dvergrprops_wood_pole");
        if (!donor)
        {
            Debug.LogWarning("[Dvergr Allies] The native Dvergr lantern is missing.");
            return;
        }

        // Each point is mirrored across the keel, giving four lanterns.
        foreach (Vector2 at in new[] { new Vector2(1.14f, -5.97f), new Vector2(1.12f, 6.95f) })
        {
            MountLantern(hull, donor.transform, pole, -at.x, at.y);
            MountLantern(hull, donor.transform, pole, at.x, at.y);
        }
    }

    private static void MountLantern(Transform hull, Transform donor, GameObject pole,
        float x, float z)
    {
        Transform post = new GameObject("Dvergr expedition lantern").transform;
        post.SetParent(hull, false);
        post.localPosition = new Vector3(x, 0.7f, z);
        // Port and starboard posts turn opposite ways, so the pairs mirror each other.
        post.localRotation = Quaternion.Euler(0f, x < 0f ? 90f : -90f, 0f);

        Transform model = new GameObject("Lantern model").transform;
        model.SetParent(post, false);
        // Only renderers whose materials are all the worn lantern material are copied; if copying
        // fails, the empty post is removed.
        if (!DvergrHolding.CopyMeshes(donor, model, out Bounds mounted, IsLanternFixture))
        {
            UnityEngine.Object.DestroyImmediate(post.gameObject);
            return;
        }

        float height = pole ? AddLanternStand(post, pole.transform) : 0f;
        // Centres the lantern over the post and rests its lowest point on top of the stand, or on
        // deck level when no stand was added.
        model.localPosition = new Vector3(-mounted.center.x, height - mounted.min.y,
            -mounted.center.z);

        Light donorLight = donor.GetComponentsInChildren<Light>(true)
            .FirstOrDefault(light => light.enabled);
        if (!donorLight) return;

        Transform lightTransform = new GameObject("Mistlands lantern light").transform;
        lightTransform.SetParent(model, false);
        // The light keeps its offset and turn relative to the donor root.
        lightTransform.localPosition = donor.InverseTransformPoint(
            donorLight.transform.position);
        lightTransform.localRotation = Quaternion.Inverse(donor.rotation) *
                                       donorLight.transform.rotation;
        Light light = lightTransform.gameObject.AddComponent<Light>();
        light.type = donorLight.type;
        light.color = donorLight.color;
        light.intensity = donorLight.intensity;
        light.range = donorLight.range;
        light.shadows = donorLight.shadows;
        light.flare = null;
    }

    /// <summary>
    /// An empty material list is rejected, because All would otherwise accept it.
    /// </summary>
    private static bool IsLanternFixture(MeshRenderer renderer) =>
        renderer.sharedMaterials.Length > 0 && renderer.sharedMaterials.All(material =>
            material && material.name == "DvergrTownLanternWorn_mat");

    private static float AddLanternStand(Transform lantern, Transform pole)
    {
        Transform stand = new GameObject("Mistlands lantern post").transform;
        stand.SetParent(lantern, false);
        // Very short bounds are rejected so the height scale below cannot blow up.
        if (!DvergrHolding.CopyMeshes(pole, stand, out Bounds bounds, null) || bounds.size.y < 0.01f)
        {
            UnityEngine.Object.DestroyImmediate(stand.gameObject);
            return 0f;
        }

        // Scales any pole to 0.23 x 0.47 x 0.23. A pole 0.5 wide and 3 tall gets scale 0.46 across
        // and about 0.157 up, and its base centre is moved to the post origin.
        Vector3 scale = new(0.23f / bounds.size.x, 0.47f / bounds.size.y,
            0.23f / bounds.size.z);
        stand.localScale = scale;
        stand.localPosition = -Vector3.Scale(new Vector3(bounds.center.x, bounds.min.y,
            bounds.center.z), scale);
        return 0.47f;
    }
}
