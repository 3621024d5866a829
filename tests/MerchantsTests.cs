using System.Linq;
using UnityEngine;
using Xunit;

public class MerchantsTests
{
    [Fact]
    public void EachMerchantListsItsStockSellsForCoinsAndPaysForWhatItBuys()
    {
        var lines = MerchantsJob.Play().ToList();
        Assert.Equal(new[]
        {
            "Crop Merchant built: 300 Coins left, store open True",
            "  lists nothing",
            "  Eikthyr falls, it lists 1 Cultivator for 180",
            "  buy Cultivator: bought True, 120 Coins left",
            "  sell 10 Raspberry: sold True, paid 20 Coins, 0 Raspberry left",
            "Dvergr Huntsman built: 300 Coins left, store open True",
            "  lists 1 Bow for 45, 1 BowFineWood for 180",
            "  buy Bow with 44 Coins: bought False, 44 Coins kept",
            "  buy Bow: bought True, 255 Coins left",
            "  sell 5 RawMeat: sold True, paid 15 Coins, 0 RawMeat left",
            "Trophy Merchant built: 300 Coins left, store open True",
            "  lists nothing",
            "  sell 3 TrophyBoar: sold True, paid 6 Coins, 0 TrophyBoar left",
            "Goods Merchant built: 300 Coins left, store open True",
            "  lists 1 Hammer for 8, 10 Wood for 32, 10 Stone for 25, 5 DeerHide for 36, 1 TrophyDeer for 20",
            "  buy Wood: bought True, 268 Coins left",
            "  sell 10 Wood: sold True, paid 2 Coins, 0 Wood left",
        }, lines);
    }

    // The Huntsman's fine bow waits for Eikthyr's key; a store the player walked away from sells
    // nothing and keeps the Coins.
    [Fact]
    public void TheHuntsmanGatesItsBowsAndSellsOnlyToAPlayerAtHand()
    {
        GameWorld.Start();
        MerchantsJob.Clean();
        GameWorld.Give("Coins", 250 + 100);
        GameObject huntsman = CraftingJob.Place("Solrenia_DvergrHuntsman", MerchantsJob.Spot + new Vector3(0f, 0f, 40f));
        try
        {
            Assert.True(MerchantsJob.Open(huntsman));
            Assert.Equal("1 Bow for 45", MerchantsJob.Stock());
            MerchantsJob.Eikthyr(true);
            StoreGui.instance.Hide();
            MerchantsJob.Open(huntsman);
            Assert.Equal("1 Bow for 45, 1 BowFineWood for 180", MerchantsJob.Stock());

            GameWorld.Player.transform.position += new Vector3(0f, 0f, -10f);
            Assert.False(MerchantsJob.Buy("Bow"));
            Assert.Equal(100, GameWorld.Count("Coins"));
        }
        finally
        {
            StoreGui.instance.Hide();
            MerchantsJob.Eikthyr(false);
            if (huntsman) GameWorld.Scene.Destroy(huntsman);
            MerchantsJob.Clean();
        }
    }
}
