using System.Collections.Generic;
using UnityEngine;

namespace Solrenia.FieldArtillery;

// What the content needs from its host: the log, its asset files and the game's prefab list.
internal interface IModHost
{
    BepInEx.Logging.ManualLogSource Log { get; }
    byte[] ReadAsset(string path);
    bool HasAsset(string path);
    void AddPrefabs(ZNetScene scene, IEnumerable<GameObject> prefabs);
}
