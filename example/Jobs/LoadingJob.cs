// Job 1: the plug-in wakes and its pieces are registered on the Hammer and in ZNetScene.
using System.Collections.Generic;
using System.Linq;

public static class LoadingJob
{
    public const string Name = "loading";

    public static IEnumerable<string> Play()
    {
        GameWorld.Start();
        var pieces = GameWorld.Registered().Where(piece => piece.name.StartsWith("Solrenia_")).ToList();
        yield return $"{pieces.Count} Dvergr pieces on the Hammer";
        foreach (var piece in pieces)
            yield return $"{piece.name} in ZNetScene: {(bool)GameWorld.Scene.GetPrefab(piece.name)}";
        yield return $"Roggi in ZNetScene: {(bool)GameWorld.Scene.GetPrefab("Solrenia_DvergrRoggi")}";
    }
}
