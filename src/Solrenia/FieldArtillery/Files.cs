/*
 * Reads named assets through an IModHost and keeps each result in a static cache for later calls
 * with the same name. Mesh parses a binary mesh into one submesh per node, Icon decodes a PNG into
 * a centred sprite, PrefabIcon chooses between that icon and a fallback, and Sound decodes a WAV
 * into an AudioClip. Failed format checks throw InvalidDataException. Results are cached only
 * after they are fully built, so a later call after a failure reads the asset again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solrenia.FieldArtillery;

// Loads and caches the meshes, icons and sounds that the mod host provides.
internal static class Files
{
    private static readonly Dictionary<string, Model> Models = [];
    private static readonly Dictionary<string, Sprite> Icons = [];
    private static readonly Dictionary<string, AudioClip> Audio = [];

    internal sealed class Model
    {
        public Mesh mesh;
        /// <summary>
        /// Node names from the file, one per submesh and in the same order.
        /// </summary>
        public string[] slots;
    }

    // Each `.bfm` holds, per node, a name, interleaved position/normal/UV vertices and
    // triangle indices relative to that node's first vertex.
    internal static Model Mesh(IModHost host, string name)
    {
        if (Models.TryGetValue(name, out Model cached)) return cached;

        using BinaryReader reader = new(new MemoryStream(host.ReadAsset("meshes/" + name + ".bfm")));
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "BFM5")
            throw new InvalidDataException("Unrecognized mesh format for " + name + ".");

        // The node count comes first and sizes the slot array, so each node becomes one submesh
        // and one slot.
        string[] slots = new string[reader.ReadInt32()];
        List<Vector3> vertices = [], normals = [];
        List<Vector2> uvs = [];
        List<int[]> triangles = new(slots.Length);
        for (int node = 0; node < slots.Length; node++)
        {
            // Names are length-prefixed UTF-8 strings.
            slots[node] = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
            // offset is the number of vertices from earlier nodes, added to each index so it
            // points into the shared vertex list. After a node with 100 vertices, the next node's
            // index 0 becomes 100.
            int count = reader.ReadInt32(), offset = vertices.Count;
            for (int v = 0; v < count; v++)
            {
                vertices.Add(ReadVector(reader));
                normals.Add(ReadVector(reader));
                uvs.Add(new Vector2(reader.ReadSingle(), reader.ReadSingle()));
            }
            int[] indices = new int[reader.ReadInt32()];
            for (int i = 0; i < indices.Length; i++) indices[i] = offset + reader.ReadInt32();
            triangles.Add(indices);
        }

        Mesh mesh = new()
        {
            name = "gunnr_" + name,
            indexFormat = vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16
        };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.subMeshCount = triangles.Count;
        for (int i = 0; i < triangles.Count; i++) mesh.SetTriangles(triangles[i], i);
        // Tangents are derived from the normals and UVs already set, so this must come after them.
        mesh.RecalculateTangents();
        Model model = new() { mesh = mesh, slots = slots };
        Models.Add(name, model);
        return model;
    }

    internal static Sprite Icon(IModHost host, string name)
    {
        if (Icons.TryGetValue(name, out Sprite cached)) return cached;
        // The 2x2 size is a placeholder that LoadImage replaces with the image's own size; its
        // true argument leaves the texture non-readable on the CPU.
        Texture2D texture = new(2, 2) { name = name };
        if (!texture.LoadImage(host.ReadAsset("icons/" + name + ".png"), true))
            throw new InvalidDataException("Invalid image for " + name + ".");
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * 0.5f);
        sprite.name = name;
        Icons.Add(name, sprite);
        return sprite;
    }

    internal static Sprite PrefabIcon(IModHost host, string id, Sprite fallback = null)
        => host.HasAsset("icons/" + id + ".png") ? Icon(host, id) : fallback;

    // Reads 16-bit PCM WAV files. RIFF chunks are walked one by one instead of assuming fixed offsets.
    internal static AudioClip Sound(IModHost host, string name)
    {
        // An empty name means no sound and returns null without touching the host.
        if (string.IsNullOrEmpty(name)) return null;
        if (Audio.TryGetValue(name, out AudioClip cached)) return cached;

        using MemoryStream stream = new(host.ReadAsset("sounds/" + name + ".wav"));
        using BinaryReader reader = new(stream);
        if (ReadChunkId(reader) != "RIFF") throw new InvalidDataException("Invalid WAV for " + name + ".");
        // The RIFF size field is skipped, and chunk sizes are checked against the stream instead.
        reader.ReadInt32();
        if (ReadChunkId(reader) != "WAVE") throw new InvalidDataException("Invalid WAV for " + name + ".");

        int channels = 0, rate = 0, bits = 0;
        while (stream.Length - stream.Position >= 8)
        {
            string id = ReadChunkId(reader);
            int size = reader.ReadInt32();
            // A negative size, or one that runs past the end, stops the walk, which then ends in
            // the exception below.
            if (size < 0 || size > stream.Length - stream.Position) break;
            // Chunks are padded to an even length, so an odd size skips one extra byte; a 7-byte
            // chunk advances 8.
            long next = stream.Position + size + (size & 1);
            if (id == "fmt ")
            {
                short audioFormat = reader.ReadInt16();
                channels = reader.ReadInt16();
                rate = reader.ReadInt32();
                // Byte rate and block align are read only to move past them.
                reader.ReadInt32();
                reader.ReadInt16();
                bits = reader.ReadInt16();
                // Only format 1, plain PCM, is accepted, and anything else ends the search.
                if (audioFormat != 1) break;
            }
            // A data chunk is used only after a fmt chunk has announced 16-bit samples; a data
            // chunk seen earlier is skipped.
            if (id == "data" && channels > 0 && bits == 16)
            {
                float[] samples = new float[size / 2];
                // Each signed 16-bit sample is scaled into the range -1 to just under 1.
                for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
                // Clip length is counted in frames, so the interleaved sample count is divided by
                // channels; 1000 stereo samples make 500 frames.
                AudioClip clip = AudioClip.Create("Gunnr " + name, samples.Length / channels, channels, rate, false);
                clip.SetData(samples, 0);
                Audio.Add(name, clip);
                return clip;
            }
            stream.Position = next;
        }
        throw new InvalidDataException("No 16-bit PCM audio found for " + name + ".");
    }

    private static string ReadChunkId(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));

    private static Vector3 ReadVector(BinaryReader reader) => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
