/*
 * Runs the loading play and checks that each of the thirteen Solrenia piece ids is registered on
 * the hammer exactly once and has a scene prefab, and that Roggi has a prefab. The assembly
 * attribute turns off parallel tests for the whole assembly, because the cases share GameWorld's
 * static state.
 */
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LoadingTests
{
    [Fact]
    public void PluginRegistersEveryPieceOnTheHammerAndInTheScene()
    {
        LoadingJob.Play().ToList();
        var names = GameWorld.Registered().Select(piece => piece.name).ToList();
        foreach (var id in new[] { "Solrenia_DvergrQuartermaster", "Solrenia_DvergrCropMerchant", "Solrenia_DvergrHuntsman",
                     "Solrenia_DvergrTrophyMerchant", "Solrenia_DvergrGoodsMerchant", "Solrenia_DvergrCrafter",
                     "Solrenia_DvergrSmith", "Solrenia_DvergrMasterSmith", "Solrenia_DvergrCrossbowGuard",
                     "Solrenia_DvergrFrostMage", "Solrenia_DvergrEmberMage", "Solrenia_DvergrCampFloor",
                     "Solrenia_DvergrNomadLongship" })
        {
            Assert.Contains(id, names);
            Assert.NotNull(GameWorld.Scene.GetPrefab(id));
        }
        // Roggi is checked only as a prefab; the hammer list is not searched for him.
        Assert.NotNull(GameWorld.Scene.GetPrefab("Solrenia_DvergrRoggi"));
        // Equal counts before and after Distinct mean no name is registered twice.
        Assert.Equal(names.Count, names.Distinct().Count());
    }
}
