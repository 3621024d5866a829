/*
 * Reads mod assets from files under a fixed directory and registers prefabs with the game's
 * ZNetScene. AddPrefabs replaces any other prefab of the same name and adds each prefab once. For
 * the live scene it also updates the scene's private name-hash table through a Harmony field
 * reference.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Solrenia.FieldArtillery;

// Folder-backed host that reads assets by their relative names from a directory.
internal sealed class FolderHost(BepInEx.Logging.ManualLogSource log, string directory) : IModHost
{
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> KnownPrefabs =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
    public BepInEx.Logging.ManualLogSource Log { get; } = log;
    public byte[] ReadAsset(string path) => File.ReadAllBytes(Path.Combine(directory, path));
    public bool HasAsset(string path) => File.Exists(Path.Combine(directory, path));

    public void AddPrefabs(ZNetScene scene, IEnumerable<GameObject> prefabs)
    {
        foreach (GameObject prefab in prefabs)
        {
            if (!prefab) continue;
            int hash = StringExtensionMethods.GetStableHashCode(prefab.name);
            // Same-named prefabs would share one name hash, so other objects with this name are
            // removed first while this exact object is kept.
            scene.m_prefabs.RemoveAll(existing => existing != prefab && existing && existing.name == prefab.name);
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            if (scene == ZNetScene.instance) KnownPrefabs(scene)[hash] = prefab;
        }
    }
}
