// Job 3: the merchants. The player builds the Crop Merchant, the Huntsman, the Trophy Merchant and
// the Goods Merchant with the Hammer for Coins and uses each to open its store. The stock each shop
// lists is printed, one item is bought for Coins and one stack from the bag is sold for Coins. The
// Crop Merchant lists the seeds the player knows, and its cultivator waits for Eikthyr's fall; the
// Trophy Merchant sells nothing and buys trophies. The mistake: buying a bow with one coin too few.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class MerchantsJob
{
    public const string Name = "merchants";
    public static readonly Vector3 Spot = new Vector3(2000f, 30f, 0f);
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    // Each shop, what the player buys there (null: nothing) and what the player brings to sell.
    public static readonly (string Piece, string Buy, string Sell, int Amount)[] Shops =
    {
        ("Solrenia_DvergrCropMerchant", "Cultivator", "Raspberry", 10),
        ("Solrenia_DvergrHuntsman", "Bow", "RawMeat", 5),
        ("Solrenia_DvergrTrophyMerchant", null, "TrophyBoar", 3),
        ("Solrenia_DvergrGoodsMerchant", "Wood", "Wood", 0),
    };
    static readonly string[] Kinds = { "Coins", "Cultivator", "Raspberry", "Bow", "RawMeat", "TrophyBoar", "Wood" };

    public static IEnumerable<string> Play()
    {
        GameWorld.Start();
        Clean();
        var built = new List<GameObject>();
        try
        {
            for (int i = 0; i < Shops.Length; i++)
            {
                var (name, buy, sell, amount) = Shops[i];
                GameWorld.TakeAll("Coins");
                GameWorld.Give("Coins", 250 + 300);
                GameObject merchant = CraftingJob.Place(name, Spot + new Vector3(20f * i, 0f, 0f));
                if (!merchant) { yield return $"{name}: not placed, \"{GameWorld.LastMessage()}\""; continue; }
                built.Add(merchant);
                yield return $"{merchant.GetComponent<Piece>().m_name} built: {GameWorld.Count("Coins")} Coins left, store open {Open(merchant)}";
                yield return $"  lists {Stock()}";
                if (name.EndsWith("CropMerchant"))
                {
                    // The player has picked up carrot seeds, so the Cultivator's carrot is known.
                    GameWorld.Player.m_knownMaterial.Add("$item_carrotseeds");
                    Refill();
                    yield return $"  carrot seeds known, it lists {Stock()}";
                    Eikthyr(true);
                    Refill();
                    yield return $"  Eikthyr falls, it lists {Stock()}";
                }
                if (name.EndsWith("Huntsman"))
                {
                    GameWorld.TakeAll("Coins");
                    GameWorld.Give("Coins", 44);
                    yield return $"  buy Bow with 44 Coins: bought {Buy(buy)}, {GameWorld.Count("Coins")} Coins kept";
                    GameWorld.Give("Coins", 256);
                }
                if (buy != null)
                    yield return $"  buy {buy}: bought {Buy(buy)}, {GameWorld.Count("Coins")} Coins left";
                if (amount > 0) GameWorld.Give(sell, amount);
                yield return $"  sell {GameWorld.Count(sell)} {sell}: paid {Sell()} Coins, {GameWorld.Count(sell)} {sell} left";
                StoreGui.instance.Hide();
                Clean();
            }
        }
        finally
        {
            StoreGui.instance.Hide();
            Eikthyr(false);
            GameWorld.Player.m_knownMaterial.Remove("$item_carrotseeds");
            foreach (var merchant in built) if (merchant) GameWorld.Scene.Destroy(merchant);
            Clean();
        }
    }

    // The player uses the merchant: its store opens when the player stands in front of it.
    public static bool Open(GameObject merchant) =>
        merchant.GetComponent<Trader>().Interact(GameWorld.Player, false, false) && StoreGui.instance.m_rootPanel.activeSelf;

    // The store's list of offers, as the panel shows them.
    public static List<Trader.TradeItem> Offers() => (List<Trader.TradeItem>)typeof(StoreGui).GetField("m_items", Any).GetValue(StoreGui.instance);

    public static string Stock()
    {
        var offers = Offers();
        return offers.Count == 0 ? "nothing" : string.Join(", ", offers.Select(offer => $"{offer.m_stack} {offer.m_prefab.name} for {offer.m_price}"));
    }

    // Picks the item in the store's list and presses Buy; true when it came into the bag.
    public static bool Buy(string item)
    {
        int before = GameWorld.Count(item);
        int index = Offers().FindIndex(offer => offer.m_prefab.name == item);
        Press("SelectItem", index, false);
        Press("BuySelectedItem");
        return GameWorld.Count(item) > before;
    }

    // Presses Sell; answers the Coins the sale paid.
    public static int Sell()
    {
        int before = GameWorld.Count("Coins");
        Press("SellItem");
        return GameWorld.Count("Coins") - before;
    }

    public static void Press(string method, params object[] args) => typeof(StoreGui).GetMethod(method, Any).Invoke(StoreGui.instance, args);

    // The panel fills its list again, as it does after a trade.
    static void Refill() => Press("FillList");

    // Eikthyr's defeat is the world's global key; the job takes it back when done.
    public static void Eikthyr(bool defeated)
    {
        if (defeated) ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        else ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
    }

    public static void Clean()
    {
        foreach (string kind in Kinds) GameWorld.TakeAll(kind);
    }
}
