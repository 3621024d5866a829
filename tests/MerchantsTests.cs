/*
 * Checks the Dvergr merchants. The full play builds four stores, reads each listing, buys and
 * sells, and records the Coins. Two further cases check the Huntsman's key-gated bow when the
 * player walks away, and selling with a full bag. Each case starts from Clean and calls it again
 * at the end, hiding StoreGui first wherever a store was opened.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class MerchantsTests
{
    [Fact]
    public void EachMerchantListsItsStockSellsForCoinsAndPaysForWhatItBuys()
    {
        // In the expected lines, the Crop Merchant's listing grows with known seeds and then with
        // Eikthyr's fall. Buying the Cultivator for 180 takes 300 down to 120, and 10 Raspberry
        // sell for 20.
        var lines = MerchantsJob.Play().ToList();
        Assert.Equal(new[]
        {
            "Crop Merchant built: 300 Coins left, store open True",
            "  lists nothing",
            "  carrot seeds known, it lists 1 CarrotSeeds for 6",
            "  Eikthyr falls, it lists 1 CarrotSeeds for 6, 1 Cultivator for 180",
            "  buy Cultivator: bought True, 120 Coins left",
            "  sell 10 Raspberry: paid 20 Coins, 0 Raspberry left",
            "Dvergr Huntsman built: 300 Coins left, store open True",
            "  lists 1 Bow for 45, 1 BowFineWood for 180",
            "  buy Bow with 44 Coins: bought False, 44 Coins kept",
            "  buy Bow: bought True, 255 Coins left",
            "  sell 5 RawMeat: paid 15 Coins, 0 RawMeat left",
            "Trophy Merchant built: 300 Coins left, store open True",
            "  lists nothing",
            "  sell 3 TrophyBoar: paid 6 Coins, 0 TrophyBoar left",
            "Goods Merchant built: 300 Coins left, store open True",
            "  lists 1 Hammer for 8, 10 Wood for 32, 10 Stone for 25, 5 DeerHide for 36, 1 TrophyDeer for 20",
            "  buy Wood: bought True, 268 Coins left",
            "  sell 10 Wood: paid 2 Coins, 0 Wood left",
        }, lines);
    }

    // The Huntsman's fine bow waits for Eikthyr's key; a store the player walked away from sells
    // nothing and keeps the Coins.
    [Fact]
    public void TheHuntsmanGatesItsBowsAndSellsOnlyToAPlayerAtHand()
    {
        GameWorld.Start();
        MerchantsJob.Clean();
        // 350 Coins are given, and placing the Huntsman leaves the 100 that the end asserts: too
        // few for the 180 fine bow but enough for the 45 Bow.
        GameWorld.Give("Coins", 250 + 100);
        GameObject huntsman = CraftingJob.Place("Solrenia_DvergrHuntsman", MerchantsJob.Spot + new Vector3(0f, 0f, 40f));
        try
        {
            Assert.True(MerchantsJob.Open(huntsman));
            Assert.Equal("1 Bow for 45", MerchantsJob.Stock());
            // With Eikthyr's key set, the store is closed and opened again so the listing is read
            // anew and shows the fine bow.
            MerchantsJob.Eikthyr(true);
            StoreGui.instance.Hide();
            MerchantsJob.Open(huntsman);
            Assert.Equal("1 Bow for 45, 1 BowFineWood for 180", MerchantsJob.Stock());

            // After the player steps 10 m back, the buy fails even with Coins enough, and all 100
            // stay.
            GameWorld.Player.transform.position += new Vector3(0f, 0f, -10f);
            Assert.False(MerchantsJob.Buy("Bow"));
            Assert.Equal(100, GameWorld.Count("Coins"));
        }
        finally
        {
            StoreGui.instance.Hide();
            // The key is cleared so that later cases do not see Eikthyr fallen.
            MerchantsJob.Eikthyr(false);
            if (huntsman) GameWorld.Scene.Destroy(huntsman);
            MerchantsJob.Clean();
        }
    }

    // With a full bag the Trophy Merchant has no slot for its Coins and keeps out of the sale; the
    // Goods Merchant pays into the slot the sold stack frees.
    [Fact]
    public void AFullBagSellsOnlyWhereTheSaleFreesASlot()
    {
        GameWorld.Start();
        MerchantsJob.Clean();
        GameWorld.TakeAll("Stone");
        GameWorld.Give("Coins", 500);
        GameObject trophies = CraftingJob.Place("Solrenia_DvergrTrophyMerchant", MerchantsJob.Spot + new Vector3(0f, 0f, 60f));
        GameObject goods = CraftingJob.Place("Solrenia_DvergrGoodsMerchant", MerchantsJob.Spot + new Vector3(0f, 0f, 62f));
        try
        {
            // 32 stacks of 50 Stone, 1600 in all, fill the bag, which the next line counts as 32
            // items. Placing the two merchants used the 500 Coins, so no Coin stack is left.
            GameWorld.Give("Stone", 32 * 50);
            Assert.Equal(32, GameWorld.Player.GetInventory().GetAllItems().Count);
            MerchantsJob.Open(trophies);
            // The Trophy Merchant sells nothing: Sell answers 0, all 1600 Stone stay, and the last
            // message is $inventory_full.
            Assert.Equal(0, MerchantsJob.Sell());
            Assert.Equal((0, 1600, "$inventory_full"), (GameWorld.Count("Coins"), GameWorld.Count("Stone"), GameWorld.LastMessage()));
            MerchantsJob.Open(goods);
            // The Goods Merchant takes one stack of 50, bringing 1600 down to 1550, and Sell
            // answers 12, paid into the slot that stack left.
            Assert.Equal(12, MerchantsJob.Sell());
            Assert.Equal(1550, GameWorld.Count("Stone"));
        }
        finally
        {
            StoreGui.instance.Hide();
            foreach (var merchant in new[] { trophies, goods }) if (merchant) GameWorld.Scene.Destroy(merchant);
            MerchantsJob.Clean();
            GameWorld.TakeAll("Stone");
        }
    }
}
