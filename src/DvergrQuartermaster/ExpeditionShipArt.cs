/*
 * Dresses a ship hull at runtime using native town props that are looked up by prefab and material
 * name. Dress is the entry point. When a graphics device exists, it restains timber and recolors
 * the sail by reading stock textures back through a temporary render texture and baking new
 * textures. It then adds cube straps and lantern fixtures copied from the native prefabs whenever
 * those props are found. Dictionaries built during each pass cache replacements, so renderers that
 * shared a stock material also share its replacement. HoldTimber and LightHold are separate entry
 * points that give a hold the same cropped grain and lanterns.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace DvergrQuartermaster;

internal static class ExpeditionShipArt
{
    /// <summary>
    /// Size of the grain strip sampled from the native timber texture; StainTimber tiles it every
    /// 128 columns and 256 rows.
    /// </summary>
    private const int GrainWidth = 128;
    private const int GrainHeight = 256;

    internal static void Dress(Transform hull)
    {
        // Both texture passes depend on ReadTexture's GPU blit and readback, so a headless run
        // skips them but still gets the metalwork and lanterns.
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
        {
            // The texture passes run before any blocks or lanterns are parented under the hull, so
            // they visit only the ship's own renderers.
            ApplyTimber(hull);
            DressSail(hull);
        }
        AddMetalwork(hull);
        AddLanterns(hull);
    }

    // Every stock sail material gets one recolored copy of its cloth.
    private static void DressSail(Transform hull)
    {
        // Keyed by stock material, so a sail material shared by several renderers is recolored
        // once and reused.
        Dictionary<Material, Material> materials = [];
        foreach (Renderer renderer in hull.GetComponentsInChildren<Renderer>(true))
        {
            // The sharedMaterials getter returns a copy of the array, which is why the edited
            // array is assigned back afterwards.
            Material[] shared = renderer.sharedMaterials;
            for (int index = 0; index < shared.Length; ++index)
            {
                Material material = shared[index];
                if (material && material.name == "sail" && material.mainTexture)
                {
                    if (!materials.TryGetValue(material, out Material recolored))
                    {
                        recolored = new(material) { name = "Dvergr gold and blue sailcloth" };
                        recolored.mainTexture = RecolorCloth(material.mainTexture);
                        materials.Add(material, recolored);
                    }
                    shared[index] = recolored;
                }
            }
            renderer.sharedMaterials = shared;
        }
    }

    private static Texture2D RecolorCloth(Texture stock)
    {
        // A full-size read with unit scale and zero offset returns the whole texture as pixels,
        // even when the stock texture is not CPU-readable.
        Color32[] pixels = ReadTexture(stock, stock.width, stock.height,
            Vector2.one, Vector2.zero);
        Color dwarvenGold = new(0.99f, 0.64f, 0.19f);
        Color shipBlue = new(0.23f, 0.50f, 0.73f);
        for (int index = 0; index < pixels.Length; ++index)
        {
            Color32 pixel = pixels[index];
            // The seams are warm shadows, so color follows seam strength.
            float blueWeight = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(0.14f, 0.33f, (pixel.r - pixel.g) / 255f));
            // The red channel carries the cloth's shading: r=200 gives about 0.97, and black
            // pixels are raised to 0.17 so they keep some color.
            float brightness = Mathf.Clamp(pixel.r / 207f, 0.17f, 1.24f);
            // Channels pushed past 1 by the brightness factor are clamped when the color is stored
            // back into Color32.
            Color recolored = Color.Lerp(dwarvenGold, shipBlue, blueWeight) * brightness;
            recolored.a = pixel.a / 255f;
            pixels[index] = recolored;
        }
        Texture2D sail = new(stock.width, stock.height, TextureFormat.RGBA32, true)
        {
            name = "Native Longship cloth in Dvergr blue and gold",
            wrapMode = stock.wrapMode,
            filterMode = stock.filterMode,
            anisoLevel = stock.anisoLevel
        };
        sail.SetPixels32(pixels);
        // Rebuilds the mip chain that the constructor reserved, then drops the CPU copy, which
        // makes the texture unreadable afterwards.
        sail.Apply(true, true);
        return sail;
    }

    /// <summary>
    /// Returns the first material with this exact name on any renderer of the native wall prefab,
    /// or null when the prefab or the name is absent.
    /// </summary>
    internal static Material TownMaterial(string name)
    {
        GameObject prefab = DvergrContent.Find("dvergrprops_wood_wall");
        if (!prefab) return null;
        return prefab.GetComponentsInChildren<MeshRenderer>(true)
            .SelectMany(renderer => renderer.sharedMaterials)
            .FirstOrDefault(material => material && material.name == name);
    }

    // A copy of the native wall material that carries only a cropped strip of
    // its grain, with its extra maps cleared and its surface dulled.
    internal static Material HoldTimber()
    {
        Material wall = TownMaterial("DvergrTownPieces_Mat");
        // Without a texture or a graphics device the wall material, or null, is returned as it is
        // rather than a copy.
        if (!wall || !wall.mainTexture || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            return wall;
        Texture2D grain = new(GrainWidth, GrainHeight, TextureFormat.RGBA32, true)
        {
            name = "Native Mistlands timber grain",
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Trilinear
        };
        // The blit samples UV = uv × scale + offset, so the 128×256 strip covers u 0.014–0.459 and
        // v 0.015–0.985 of the wall texture, the same region ApplyTimber reads.
        grain.SetPixels32(ReadTexture(wall.mainTexture, GrainWidth, GrainHeight,
            new(0.445f, 0.97f), new(0.014f, 0.015f)));
        grain.Apply(true, true);

        Material timber = new(wall) { name = "Expedition lower deck timber", mainTexture = grain };
        // These are native shader slots this material does not use.
        foreach (string slot in new[]
        {
            "_BumpMap", "_MetallicGlossMap", "_SpecGlossMap",
            "_OcclusionMap", "_DetailNormalMap", "_DetailAlbedoMap", "_EmissionMap"
        })
        {
            if (timber.HasProperty(slot)) timber.SetTexture(slot, null);
        }
        // Clearing the maps alone would leave shader variants enabled that still expect them, so
        // the matching keywords are turned off as well.
        foreach (string keyword in new[]
        {
            "_NORMALMAP", "_METALLICGLOSSMAP", "_SPECGLOSSMAP", "_DETAIL_MULX2", "_EMISSION"
        })
        {
            timber.DisableKeyword(keyword);
        }
        foreach (string slot in new[] { "_Glossiness", "_Smoothness", "_Metallic" })
        {
            // Whichever of these properties the shader has gets the same low value, giving a
            // matte, non-metallic surface.
            if (timber.HasProperty(slot)) timber.SetFloat(slot, 0.06f);
        }
        return timber;
    }

    // Native Dvergr town lanterns at the four corners of the hold.
    internal static void LightHold(Transform hold)
    {
        GameObject lantern = DvergrContent.Find("dvergrprops_lantern_standing");
        if (!lantern) return;
        GameObject pole = DvergrContent.Find("dvergrprops_wood_pole");
        // Four lanterns at x ±1.94 and z ±2.8, set low at 0.12. If the pole prefab is missing they
        // are mounted without posts.
        foreach (float x in new[] { -1.94f, 1.94f })
        {
            foreach (float z in new[] { -2.8f, 2.8f })
                MountLantern(hold, lantern.transform, pole, x, z, 0.12f);
        }
    }

    // Forged straps with copper fasteners along both sides of the hull.
    private static void AddMetalwork(Transform hull)
    {
        Material iron = TownMaterial("dvergr_metal");
        Material copper = TownMaterial("dvergr_copper");
        // Both materials are needed, so none of the eight straps is built when either is missing.
        if (!iron || !copper) return;

        foreach (int side in new[] { -1, 1 })
        {
            foreach (float z in new[] { -4.25f, -1.9f, 1.9f, 4.25f })
            {
                // The straps follow the hull's narrowing toward the ends. Offset x shrinks from
                // 1.64 at midship to 1.39 at |z| 4.25, so z=1.9 sits at about 1.53 on each side.
                float sheerX = side * Mathf.Lerp(1.64f, 1.39f, Mathf.Abs(z) / 4.25f);
                GameObject strap = Block(hull, "Forged hull strap", iron,
                    new(sheerX, 0.30f, z), new(0.09f, 0.52f, 0.21f));
                // Each strap is tilted 15 degrees about z, mirrored per side.
                strap.transform.localRotation = Quaternion.Euler(0f, 0f, -side * 15f);
                // The fastener is a child of the strap, so its offset and size are in the strap's
                // scaled, tilted space. Its real size is about 0.023×0.094×0.088, and it sits
                // about 0.05 outward and 0.125 up from the strap's center.
                Block(strap.transform, "Copper fastener", copper,
                    new(side * 0.57f, 0.24f, 0f), new(0.25f, 0.18f, 0.42f));
            }
        }
    }

    internal static GameObject Block(Transform parent, string name, Material material,
        Vector3 center, Vector3 size, bool solid = false)
    {
        GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
        block.name = name;
        // Solid blocks go on the static_solid layer and keep their cube collider; other blocks
        // stay on Default.
        block.layer = LayerMask.NameToLayer(solid ? "static_solid" : "Default");
        block.transform.SetParent(parent, false);
        block.transform.localPosition = center;
        block.transform.localScale = size;
        // DestroyImmediate removes the collider at once, before the caller positions the block,
        // instead of at the end of the frame.
        if (!solid) Object.DestroyImmediate(block.GetComponent<Collider>());
        // With a null material the cube keeps the primitive's default material.
        if (material) block.GetComponent<Renderer>().sharedMaterial = material;
        return block;
    }

    // Only timber materials are restained; the shared ship material only on the
    // hull and mast, and everything on the crew bench.
    private static void ApplyTimber(Transform hull)
    {
        // This looks up the same town material by name as TownMaterial, but on the beam prefab
        // rather than the wall prefab.
        GameObject prefab = DvergrContent.Find("dvergrprops_wood_beam");
        Material wall = prefab
            ? prefab.GetComponentsInChildren<MeshRenderer>(true)
                .SelectMany(renderer => renderer.sharedMaterials)
                .FirstOrDefault(material => material && material.name == "DvergrTownPieces_Mat")
            : null;
        if (!wall || !wall.mainTexture)
        {
            Debug.LogWarning("[Dvergr Allies] The native Mistlands timber material is missing.");
            return;
        }

        // A full-scale read maps the donor's horizontal grain across the Town
        // planks' long axes. Its measured source region excludes carved edges.
        Color32[] grain = ReadTexture(wall.mainTexture, GrainWidth, GrainHeight,
            new(0.445f, 0.97f), new(0.014f, 0.015f));

        Dictionary<Material, Material> materials = [];
        // A second cache, keyed by base texture, lets different stock materials that share one
        // texture also share one stained texture.
        Dictionary<Texture, Texture2D> stains = [];
        foreach (MeshRenderer renderer in hull.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Every textured material under a child of the crew bench is restained, whatever its
            // name.
            bool crewBench = renderer.transform.parent?.name == "Expedition crew bench";
            Material[] shared = renderer.sharedMaterials;
            for (int index = 0; index < shared.Length; ++index)
            {
                Material stock = shared[index];
                if (!stock || !stock.HasProperty("_MainTex") || !stock.mainTexture) continue;
                if (!crewBench && !UsesTimber(renderer, stock)) continue;
                if (!materials.TryGetValue(stock, out Material stained))
                {
                    Texture baseMap = stock.mainTexture;
                    if (!stains.TryGetValue(baseMap, out Texture2D timber))
                    {
                        timber = StainTimber(baseMap, grain);
                        stains.Add(baseMap, timber);
                    }
                    stained = new(stock) { name = "Mistlands timber on " + stock.name };
                    stained.mainTexture = timber;
                    materials.Add(stock, stained);
                }
                shared[index] = stained;
            }
            renderer.sharedMaterials = shared;
        }
    }

    /// <summary>
    /// Restains only materials with these names. The shared ship material counts only on renderers
    /// named hull or mast, smallboat only on Rudder, and the plank materials always.
    /// </summary>
    private static bool UsesTimber(Renderer renderer, Material stock) => stock.name switch
    {
        "ship" or "ship_worn" => renderer.name is "hull" or "mast",
        "smallboat" => renderer.name == "Rudder",
        "ship_wood" or "ship_hatch" or "worn_shipplank" or "ship_wood_worn" => true,
        _ => false,
    };

    private static Texture2D StainTimber(Texture stock, Color32[] grain)
    {
        int width = stock.width, height = stock.height;
        Color32[] pixels = ReadTexture(stock, width, height, Vector2.one, Vector2.zero);
        for (int y = 0; y < height; ++y)
        {
            // The grain tiles over the stock texture. On a 512-wide texture, for example, it
            // repeats four times across each row, and stock row 300 reads grain row 44.
            int grainRow = (y % GrainHeight) * GrainWidth;
            int sourceRow = y * width;
            for (int x = 0; x < width; ++x)
            {
                Color32 source = pixels[sourceRow + x];
                Color32 wood = grain[grainRow + (x % GrainWidth)];
                // Luminance uses the 0.299/0.587/0.114 weights, so the stock texture's shading
                // survives the stain.
                float luminance = (source.r * 0.299f + source.g * 0.587f + source.b * 0.114f) / 255f;
                float lighting = Mathf.Lerp(0.19f, 1.40f, luminance);
                // Each channel moves 62% of the way from the stock value toward the grain lit by
                // that luminance. For a mid-grey 100 with grain 150, lighting is about 0.66, so
                // the result stays near 100. For white 255 with grain 200, lighting is 1.40, which
                // gives 270.5, clamped to 255.
                byte Stain(byte keep, byte timber) => (byte)Mathf.Clamp(Mathf.RoundToInt(
                    Mathf.Lerp(keep, timber * lighting, 0.62f)), 0, 255);
                // Alpha is kept from the stock pixel, so any cutout edges are unchanged.
                pixels[sourceRow + x] = new(Stain(source.r, wood.r), Stain(source.g, wood.g),
                    Stain(source.b, wood.b), source.a);
            }
        }
        Texture2D stained = new(width, height, TextureFormat.RGBA32, true)
        {
            name = "Dvergr Town timber over " + stock.name,
            wrapMode = stock.wrapMode,
            filterMode = stock.filterMode,
            anisoLevel = stock.anisoLevel
        };
        stained.SetPixels32(pixels);
        stained.Apply(true, true);
        return stained;
    }

    private static Color32[] ReadTexture(Texture source, int width, int height,
        Vector2 scale, Vector2 offset)
    {
        // The blit scales the source to the requested width and height, so the result always holds
        // width × height pixels whatever the source size.
        RenderTexture target = RenderTexture.GetTemporary(width, height, 0,
            RenderTextureFormat.ARGB32);
        RenderTexture previous = RenderTexture.active;
        Texture2D readable = new(width, height, TextureFormat.RGBA32, false);
        try
        {
            Graphics.Blit(source, target, scale, offset);
            // ReadPixels copies from the active render texture, so the target must be made active
            // before the read.
            RenderTexture.active = target;
            readable.ReadPixels(new(0f, 0f, width, height), 0, 0, false);
            return readable.GetPixels32();
        }
        finally
        {
            // The previous active target is restored and the temporaries are freed even if the
            // blit or the read throws.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            Object.Destroy(readable);
        }
    }

    private static void AddLanterns(Transform hull)
    {
        GameObject lantern = DvergrContent.Find("dvergrprops_lantern_standing");
        GameObject pole = DvergrContent.Find("dvergrprops_wood_pole");
        if (!lantern)
        {
            Debug.LogWarning("[Dvergr Allies] The native Dvergr lantern is missing.");
            return;
        }

        // A pair of lanterns inside the hull at each end of the deck.
        foreach (Vector2 offset in new[] { new Vector2(1.14f, -5.97f), new Vector2(1.12f, 6.95f) })
        {
            // Each end gets a mirrored pair: x ±1.14 at z -5.97 and x ±1.12 at z 6.95, at the
            // default height of 0.7.
            MountLantern(hull, lantern.transform, pole, -offset.x, offset.y);
            MountLantern(hull, lantern.transform, pole, offset.x, offset.y);
        }
    }

    private static void MountLantern(Transform parent, Transform donor, GameObject pole,
        float x, float z, float height = 0.7f)
    {
        GameObject holder = new("Dvergr expedition lantern");
        Transform mount = holder.transform;
        mount.SetParent(parent, false);
        mount.localPosition = new(x, height, z);
        // A 90-degree yaw turns local forward toward +x for lanterns on the negative side, and -90
        // turns it toward -x otherwise. Either way the lantern faces the centerline.
        mount.localRotation = Quaternion.Euler(0f, x < 0f ? 90f : -90f, 0f);

        GameObject model = new("Lantern model");
        model.transform.SetParent(mount, false);
        // Only renderers that pass IsLanternFixture are copied. If none is copied, the empty
        // holder is removed and the lantern is skipped.
        if (!DvergrHolding.CopyMeshes(donor, model.transform, out Bounds bounds,
            IsLanternFixture))
        {
            Object.DestroyImmediate(holder);
            return;
        }
        float standHeight = pole ? AddLanternStand(mount, pole.transform) : 0f;
        // Centers the copied meshes over the mount and rests their lowest point on top of the
        // post. With bounds min.y of -0.1 and a 0.47 post, the model sits at y 0.57.
        model.transform.localPosition = new(-bounds.center.x,
            standHeight - bounds.min.y, -bounds.center.z);

        // Searches the donor's children, inactive ones included, for the first enabled light;
        // without one the lantern stays unlit.
        Light source = donor.GetComponentsInChildren<Light>(true)
            .FirstOrDefault(light => light.enabled);
        if (!source) return;
        GameObject lightObject = new("Mistlands lantern light");
        Transform light = lightObject.transform;
        light.SetParent(model.transform, false);
        // The light's position and rotation relative to the donor root are reapplied under the
        // model, so the light sits where it did on the donor prefab.
        light.localPosition = donor.InverseTransformPoint(source.transform.position);
        light.localRotation = Quaternion.Inverse(donor.rotation) * source.transform.rotation;
        Light copy = lightObject.AddComponent<Light>();
        copy.type = source.type;
        copy.color = source.color;
        copy.intensity = source.intensity;
        copy.range = source.range;
        copy.shadows = source.shadows;
        copy.flare = null;
    }

    /// <summary>
    /// A renderer qualifies only if it has at least one material and every material is non-null and
    /// uses the lantern material name.
    /// </summary>
    private static bool IsLanternFixture(MeshRenderer renderer) =>
        renderer.sharedMaterials.Length > 0
        && renderer.sharedMaterials.All(material => material &&
            material.name == "DvergrTownLanternWorn_mat");

    // A native wooden post scaled under the lantern; returns the post's height.
    private static float AddLanternStand(Transform lantern, Transform pole)
    {
        GameObject holder = new("Mistlands lantern post");
        Transform stand = holder.transform;
        stand.SetParent(lantern, false);
        // A failed copy or a post under 0.01 tall would make the scaling below meaningless, so the
        // stand is dropped and the lantern sits on the mount.
        if (!DvergrHolding.CopyMeshes(pole, stand, out Bounds post) || post.size.y < 0.01f)
        {
            Object.DestroyImmediate(holder);
            return 0f;
        }
        // Resizes any post to 0.23×0.47×0.23. A post of 0.5×2×0.5 gets a scale of 0.46×0.235×0.46.
        Vector3 scale = new(0.23f / post.size.x, 0.47f / post.size.y, 0.23f / post.size.z);
        stand.localScale = scale;
        // Shifts the scaled post so that the center of its base lies at the mount origin.
        stand.localPosition = -Vector3.Scale(
            new(post.center.x, post.min.y, post.center.z), scale);
        return 0.47f;
    }
}
