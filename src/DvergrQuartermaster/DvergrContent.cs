/*
 * Keeps a registry of cloned prefabs and feeds them into the game's scene and item database once
 * both exist. Apply installs lowest-priority Harmony postfixes on ZNetScene.Awake, ObjectDB.Awake
 * and ObjectDB.CopyOtherDB. Whichever call first sees a database holding a Hammer item records
 * that database, runs the piece-registration callback once, adds the listed pieces to the Hammer's
 * build table and hands every registered prefab to the host. Find resolves an id against this
 * registry first, then the scene, the database and the hammer table. Clone parks copies under one
 * hidden, persistent holder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solrenia.FieldArtillery;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster;

internal static partial class DvergrContent
{
    private static readonly Dictionary<string, GameObject> Prefabs = new(StringComparer.Ordinal);
    private static readonly List<GameObject> HammerPieces = new();

    private static IModHost host;
    private static Transform holder;
    private static ObjectDB database;
    private static Action register;

    /// <summary>
    /// Yields null until a database is recorded, or when the Hammer item or its ItemDrop is absent;
    /// it is looked up again on every access.
    /// </summary>
    private static PieceTable Hammer => database
        ? database.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces
        : null;

    internal static void Apply(Harmony harmony, IModHost modHost, Action registerPieces)
    {
        host = modHost;
        register = registerPieces;
        Hook(harmony, typeof(ZNetScene), nameof(ZNetScene.Awake), nameof(SceneReady));
        Hook(harmony, typeof(ObjectDB), nameof(ObjectDB.Awake), nameof(DatabaseReady));
        Hook(harmony, typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB), nameof(DatabaseReady));
    }

    private static void SceneReady(ZNetScene __instance)
    {
        SetCoinStack(__instance.GetPrefab("Coins"));
        ObjectDB source = ObjectDB.instance;
        // When no live ObjectDB has the Hammer yet, all loaded ObjectDB objects, inactive ones
        // included, are searched, so setup can run even if the scene wakes before the database.
        if (!source || !source.GetItemPrefab("Hammer")) source = Resources.FindObjectsOfTypeAll<ObjectDB>()
            .FirstOrDefault(candidate => candidate.GetItemPrefab("Hammer"));
        if (source) DatabaseReady(source);
        host.AddPrefabs(__instance, Prefabs.Values);
    }

    private static void DatabaseReady(ObjectDB __instance)
    {
        if (!__instance.GetItemPrefab("Hammer")) return;
        database = __instance;
        SetCoinStack(database.GetItemPrefab("Coins"));
        ZNetScene scene = ZNetScene.instance;
        // Registration needs both the scene and the hammer table; an earlier call only records the
        // database and coin stack.
        if (!scene || !Hammer) return;
        if (register is { } callback)
        {
            // Clearing the field before invoking keeps the callback to a single run, although
            // DatabaseReady is reached from several hooks.
            register = null;
            callback();
        }
        foreach (GameObject prefab in HammerPieces)
            if (!Hammer.m_pieces.Contains(prefab)) Hammer.m_pieces.Add(prefab);
        host.AddPrefabs(scene, Prefabs.Values);
    }

    private static void SetCoinStack(GameObject prefab)
    {
        if (prefab && prefab.TryGetComponent(out ItemDrop item))
            item.m_itemData.m_shared.m_maxStackSize = 9999;
    }

    internal static GameObject Find(string id)
    {
        if (Prefabs.TryGetValue(id, out GameObject own)) return own;
        ZNetScene scene = ZNetScene.instance;
        GameObject prefab = scene ? scene.GetPrefab(id) : null;
        if (prefab) return prefab;
        GameObject item = database ? database.GetItemPrefab(id) : null;
        // Last resort matches hammer pieces by exact object name.
        return item ? item : Hammer?.m_pieces.Find(piece => piece && piece.name == id);
    }

    internal static GameObject Clone(string id, GameObject template)
    {
        if (!template) throw new InvalidOperationException($"Missing the Valheim prefab for {id}.");
        if (!holder)
        {
            GameObject container = new("Dvergr Prefabs");
            // Because the holder is inactive, clones stay inactive in the hierarchy and run no
            // Start or Update here, yet keep their own active flag so instances spawned from them
            // start active.
            container.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(container);
            holder = container.transform;
        }
        GameObject clone = UnityEngine.Object.Instantiate(template, holder, false);
        clone.name = id;
        clone.SetActive(true);
        return clone;
    }

    internal static void AddPrefab(GameObject prefab)
    {
        // Dictionary.Add throws on a duplicate name, so each prefab name can be registered only
        // once.
        Prefabs.Add(prefab.name, prefab);
    }

    private static void Hook(Harmony harmony, Type type, string method, string hook)
    {
        System.Reflection.MethodBase original = AccessTools.Method(type, method);
        // Priority.Last makes these postfixes run after other patches on the same methods.
        harmony.Patch(original, postfix: new HarmonyMethod(typeof(DvergrContent), hook)
        {
            priority = Priority.Last
        });
    }
}
