/*
 * Prices items a player sells to the Dvergr merchant's shops and builds the list of seeds it sells
 * back. Payout takes a per-unit price from the crop, hunting or trophy rules chosen by shop,
 * multiplies it by the amount and cuts salvaged Goods to a quarter. The crop and hunting rules
 * read static biome-tier tables plus four cached lookups (seed offers, offered seed names, harvest
 * prices, meat-cut prices) built from the Cultivator's piece table and the cooking stations.
 * CacheSeedOffers rebuilds those caches when the ObjectDB, the ZNetScene or the Cultivator's piece
 * count changes, and Payout and DiscoveredSeeds call it before reading them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DvergrQuartermaster;

internal static class MerchantCatalog
{
    /// <summary>
    /// Cache key: the ObjectDB, scene and Cultivator piece count the cached tables were last built
    /// from.
    /// </summary>
    private static ObjectDB seedDatabase;
    private static ZNetScene tradeScene;
    private static int cultivatorPieceCount;
    /// <summary>
    /// These stay null until the first rebuild, so the sell-side readers null-check offeredSeeds,
    /// harvestPrices and meatCuts.
    /// </summary>
    private static List<Trader.TradeItem> seedOffers;
    private static HashSet<string> offeredSeeds;
    private static Dictionary<string, int> harvestPrices;
    private static Dictionary<string, int> meatCuts;

    /// <summary>
    /// Returns the coins paid for selling amount items from this stack, or 0 when the item can't be
    /// sold: no drop prefab, equipped, a quest item, Coins themselves, an amount outside 1..stack,
    /// or a stack above its max size.
    /// </summary>
    internal static int Payout(ItemDrop.ItemData item, DvergrMerchant.Shop shop, int amount)
    {
        if (!item.m_dropPrefab || item.m_equipped || item.m_shared.m_questItem ||
            item.m_dropPrefab.name == "Coins" || amount <= 0 || amount > item.m_stack ||
            item.m_stack > item.m_shared.m_maxStackSize)
        {
            return 0;
        }

        string name = item.m_dropPrefab.name;
        // Without an ObjectDB the caches are not refreshed, and the lookups keep their last build
        // or stay null.
        if (ObjectDB.instance)
            CacheSeedOffers(ObjectDB.instance);

        // The multiplication is done in long so a large stack can't overflow before the clamp
        // below. Goods takes the best of all three rules, at least 1, but only for items
        // CanSalvage accepts; any other shop or item gives 0.
        long gross = (long)(shop switch
        {
            DvergrMerchant.Shop.Crops => CropOrSeedPayout(name, item.m_shared.m_value),
            DvergrMerchant.Shop.Hunting => HuntingPayout(item),
            DvergrMerchant.Shop.Trophies => TrophyPayout(item),
            DvergrMerchant.Shop.Goods when CanSalvage(item) => Math.Max(1,
                Math.Max(Math.Max(CropOrSeedPayout(name, item.m_shared.m_value),
                    HuntingPayout(item)), TrophyPayout(item))),
            _ => 0
        }) * amount;
        // Goods pays a quarter, at least 1 coin: a per-unit 3 sold 5 times gives 15 / 4 = 3 coins,
        // and sold once gives 3 / 4 = 0, raised to 1.
        if (shop == DvergrMerchant.Shop.Goods && gross > 0)
            gross = Math.Max(1, gross / 4);
        return (int)Math.Min(int.MaxValue, gross);
    }

    /// <summary>
    /// Only items that can't be equipped and aren't one of these item types count as salvage for
    /// Goods.
    /// </summary>
    private static bool CanSalvage(ItemDrop.ItemData item) =>
        !item.IsEquipable() && item.m_shared.m_itemType is not (ItemDrop.ItemData.ItemType.Customization
                or ItemDrop.ItemData.ItemType.Hands or ItemDrop.ItemData.ItemType.Attach_Atgeir
                or ItemDrop.ItemData.ItemType.AmmoNonEquipable);

    /// <summary>
    /// Trophies are priced by TrophyPrices.For; anything else falls back to its native value, never
    /// below 0.
    /// </summary>
    private static int TrophyPayout(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy ?
            TrophyPrices.For(item.m_dropPrefab.name) : Math.Max(0, item.m_shared.m_value);

    /// <summary>
    /// Order: listed animal products pay 3 per tier (WolfMeat, tier 4, pays 12), then cuts from the
    /// cooking-station table, then any fish or meat-like food pays 3, else 0.
    /// </summary>
    private static int HuntingPayout(ItemDrop.ItemData item)
    {
        string name = item.m_dropPrefab.name;
        return AnimalProducts.TryGetValue(name, out int biome) ? biome * 3 :
            meatCuts != null && meatCuts.TryGetValue(name, out int cut) ? cut :
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish ||
            IsMeat(item) ? 3 : 0;
    }

    /// <summary>
    /// Meat needs a food value above 0 and a meat-like name on either the prefab or the shared item
    /// name.
    /// </summary>
    private static bool IsMeat(ItemDrop.ItemData item) =>
        item.m_shared.m_food > 0f &&
        (item.m_dropPrefab && LooksLikeMeat(item.m_dropPrefab.name) || LooksLikeMeat(item.m_shared.m_name));

    /// <summary>
    /// Case-insensitive name test: ends in Meat or Tail, or contains meat_ or _meat.
    /// </summary>
    private static bool LooksLikeMeat(string name) =>
        name.EndsWith("Meat", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("meat_", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("_meat", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith("Tail", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Crop tier from the Crops table, then the farmer table; forage doubles it, so Blueberries
    /// (tier 2) pay 4 while Carrot (tier 2) pays 2. Unknown names give 0.
    /// </summary>
    private static int CropPayout(string name) =>
        (Crops.TryGetValue(name, out int biome) || FarmerCrops.TryGetValue(name, out biome)) ?
            biome * (Forage.Contains(name) ? 2 : 1) : 0;

    /// <summary>
    /// First match wins: crop price, then a known seed tier (tier or native value, whichever is
    /// higher), then a Cultivator harvest, then any seed the merchant sells, priced as tier 1;
    /// otherwise 0. A name in both the crop and seed tables, such as MushroomMagecap, is paid as a
    /// crop.
    /// </summary>
    private static int CropOrSeedPayout(string name, int nativeValue)
    {
        int crop = CropPayout(name);
        return crop > 0 ? crop :
            TryGetSeedTier(name, out int tier) ? SeedPayout(tier, nativeValue) :
            harvestPrices != null && harvestPrices.TryGetValue(name, out int value) ? value :
            offeredSeeds != null && offeredSeeds.Contains(name) ? SeedPayout(1, nativeValue) : 0;
    }

    /// <summary>
    /// The fixed seed table is checked first, so a listed seed never reaches the suffix rule.
    /// </summary>
    private static bool TryGetSeedTier(string name, out int tier)
    {
        if (SeedTiers.TryGetValue(name, out tier)) return true;
        // A "_seed" suffix takes the tier of its farmer crop, so "solrenia_crop_peas_seed" gets
        // tier 2.
        return name.EndsWith("_seed", StringComparison.Ordinal) &&
               FarmerCrops.TryGetValue(name[..^5], out tier);
    }

    private static int SeedPayout(int tier, int nativeValue) => Math.Max(tier, nativeValue);

    /// <summary>
    /// Returns the seed offers whose item the player has already discovered, as a new list; empty
    /// when there is no player or ObjectDB.
    /// </summary>
    internal static List<Trader.TradeItem> DiscoveredSeeds(Player player)
    {
        ObjectDB database = ObjectDB.instance;
        if (!player || !database) return new List<Trader.TradeItem>();
        CacheSeedOffers(database);
        return seedOffers.Where(offer => player.IsMaterialKnown(offer.m_prefab.m_itemData.m_shared.m_name)).ToList();
    }

    private static void CacheSeedOffers(ObjectDB database)
    {
        PieceTable cultivator = GetCultivator(database);
        int pieces = cultivator ? cultivator.m_pieces.Count : 0;
        ZNetScene scene = ZNetScene.instance;
        // A missing Cultivator counts as 0 pieces, so gaining or losing it also forces a rebuild.
        if (seedDatabase == database && tradeScene == scene &&
            cultivatorPieceCount == pieces) return;

        seedOffers = BuildSeedOffers(database);
        offeredSeeds = seedOffers.Select(offer => offer.m_prefab.name).ToHashSet(StringComparer.Ordinal);
        harvestPrices = BuildHarvestPrices(cultivator);
        meatCuts = BuildMeatCutPrices(scene);
        seedDatabase = database;
        tradeScene = scene;
        cultivatorPieceCount = pieces;
    }

    /// <summary>
    /// Builds one offer per seed item used by Cultivator plants, priced from its tier and its
    /// sell-side values.
    /// </summary>
    private static List<Trader.TradeItem> BuildSeedOffers(ObjectDB database)
    {
        PieceTable cultivator = GetCultivator(database);
        List<Trader.TradeItem> offers = new List<Trader.TradeItem>();
        if (!cultivator) return offers;

        Dictionary<string, int> harvests = BuildHarvestPrices(cultivator);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (GameObject pieceObject in cultivator.m_pieces)
        {
            if (!pieceObject || !pieceObject.TryGetComponent(out Plant _) ||
                !pieceObject.TryGetComponent(out Piece piece)) continue;

            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                ItemDrop item = requirement.m_resItem;
                // A requirement is taken when it is a known seed or the plant's only ingredient,
                // and each item name is offered once even if several plants use it.
                if (!item || (!TryGetSeedTier(item.name, out int tier) &&
                              piece.m_resources.Length != 1) || !seen.Add(item.name)) continue;

                // Items taken only as a sole ingredient use their crop tier, or tier 1.
                if (!TryGetSeedTier(item.name, out tier))
                    tier = Crops.TryGetValue(item.name, out int fallbackTier) ? fallbackTier : 1;
                int harvestPrice = CropPayout(item.name);
                if (harvestPrice == 0) harvests.TryGetValue(item.name, out harvestPrice);
                // The buy price is at least 3 coins per tier and one coin above the best sell-side
                // price: CarrotSeeds (tier 2) with a native value of 0 and no harvest price gives
                // max(6, 2 + 1) = 6.
                int price = Math.Max(harvestPrice, SeedPayout(tier, item.m_itemData.m_shared.m_value));
                offers.Add(new Trader.TradeItem
                {
                    m_prefab = item,
                    m_stack = 1,
                    m_price = (int)Math.Min(int.MaxValue, Math.Max(tier * 3L, price + 1L)),
                    m_name = item.m_itemData.m_shared.m_name,
                    m_tooltip = "",
                    m_buyPlayerEffects = new EffectList()
                });
            }
        }
        // Cheapest first, ties broken by prefab name so the order is the same on every rebuild.
        return offers.OrderBy(offer => offer.m_price).ThenBy(offer => offer.m_prefab.name,
            StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Returns the Cultivator item's build piece table, or null when the prefab or its ItemDrop is
    /// missing.
    /// </summary>
    private static PieceTable GetCultivator(ObjectDB database)
    {
        GameObject cultivator = database.GetItemPrefab("Cultivator");
        return cultivator ? cultivator.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
    }

    /// <summary>
    /// Maps each item a Cultivator plant yields when picked to the highest seed tier among that
    /// plant's ingredients, at least 1.
    /// </summary>
    private static Dictionary<string, int> BuildHarvestPrices(PieceTable cultivator)
    {
        var harvests = new Dictionary<string, int>(StringComparer.Ordinal);
        if (!cultivator) return harvests;

        foreach (GameObject pieceObject in cultivator.m_pieces)
        {
            if (!pieceObject || !pieceObject.TryGetComponent(out Plant plant) ||
                plant.m_grownPrefabs == null || !pieceObject.TryGetComponent(out Piece piece)) continue;

            if (piece.m_resources == null || piece.m_resources.Length == 0) continue;
            int seedTier = 1;
            foreach (Piece.Requirement requirement in piece.m_resources)
                if (requirement?.m_resItem &&
                    TryGetSeedTier(requirement.m_resItem.name, out int tier))
                    seedTier = Math.Max(seedTier, tier);

            foreach (GameObject grown in plant.m_grownPrefabs)
            {
                if (!grown || !grown.TryGetComponent(out Pickable pickable) ||
                    !pickable.m_itemPrefab ||
                    !pickable.m_itemPrefab.TryGetComponent(out ItemDrop _)) continue;
                string name = pickable.m_itemPrefab.name;
                // When several plants yield the same item, the lowest tier wins.
                harvests[name] = harvests.TryGetValue(name, out int value) ?
                    Math.Min(value, seedTier) : seedTier;
            }
        }
        return harvests;
    }

    /// <summary>
    /// Prices the raw inputs and cooked outputs of the two cooking stations.
    /// </summary>
    private static Dictionary<string, int> BuildMeatCutPrices(ZNetScene scene)
    {
        var prices = new Dictionary<string, int>(StringComparer.Ordinal);
        if (!scene) return prices;
        foreach (string stationName in new[] { "piece_cookingstation", "piece_cookingstation_iron" })
        {
            GameObject station = scene.GetPrefab(stationName);
            if (!station || !station.TryGetComponent(out CookingStation cooking)) continue;
            foreach (CookingStation.ItemConversion conversion in cooking.m_conversion)
            {
                if (!conversion.m_from || !conversion.m_to) continue;
                string source = conversion.m_from.name;
                // Listed animal products keep their tier; other meat-like inputs count as tier 1,
                // and anything else is skipped.
                if (!AnimalProducts.TryGetValue(source, out int rate))
                {
                    if (!LooksLikeMeat(source) && !IsMeat(conversion.m_from.m_itemData)) continue;
                    rate = 1;
                }
                // Inputs pay 3 per tier; an output reached from several inputs takes the cheapest,
                // so a tier-4 meat and its cooked form both pay 12 unless another conversion gives
                // that output a lower price.
                int value = rate * 3;
                prices[source] = value;
                string product = conversion.m_to.name;
                prices[product] = prices.TryGetValue(product, out int old) ?
                    Math.Min(old, value) : value;
            }
        }
        return prices;
    }

    /// <summary>
    /// Turns space-separated groups into a name-to-tier table where the first group is tier 1; Add
    /// throws on a name repeated within one table.
    /// </summary>
    private static Dictionary<string, int> Prices(string[] biomes)
    {
        var prices = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int biome = 0; biome < biomes.Length; biome++)
            foreach (string item in biomes[biome].Split(' '))
                prices.Add(item, biome + 1);
        return prices;
    }

    /// <summary>
    /// Tier is the group's position: Turnip is tier 3, Onion tier 4, and Cloudberry, Barley and
    /// Flax tier 5.
    /// </summary>
    private static readonly Dictionary<string, int> Crops = Prices(new[]
    {
        "Raspberry Mushroom Dandelion",
        "Blueberries Carrot MushroomYellow Thistle",
        "Turnip", "Onion", "Cloudberry Barley Flax",
        "MushroomJotunPuffs MushroomMagecap",
        "Vineberry Fiddleheadfern MushroomSmokePuff",
        "Kale Lingonberry Oat OatSeeds Poteitr"
    });
    /// <summary>
    /// Paid at 3 coins per tier by HuntingPayout: RawMeat pays 3, MooseMeat (tier 8) pays 24.
    /// </summary>
    private static readonly Dictionary<string, int> AnimalProducts = Prices(new[]
    {
        "RawMeat DeerMeat NeckTail LeatherScraps DeerHide FishRaw BoarJerky",
        "BjornMeat BjornHide TrollHide BoneFragments",
        "SerpentMeat", "WolfMeat WolfPelt FenringHair",
        "LoxMeat LoxPelt ChickenMeat ChickenEgg Egg",
        "HareMeat BugMeat ScaleHide Carapace Mandible",
        "AsksvinMeat VoltureMeat BoneMawSerpentMeat AsksvinEgg", "MooseMeat SealBlubber"
    });
    /// <summary>
    /// Wild crops that CropPayout pays at double their tier.
    /// </summary>
    private static readonly HashSet<string> Forage = new(StringComparer.Ordinal)
    {
        "Raspberry", "Mushroom", "Dandelion", "Blueberries", "MushroomYellow", "Thistle",
        "Cloudberry", "MushroomJotunPuffs", "MushroomMagecap", "Vineberry", "Fiddleheadfern",
        "MushroomSmokePuff", "Lingonberry"
    };
    /// <summary>
    /// Seed tiers serve as minimum sell prices and, through BuildSeedOffers, as the base of seed
    /// buy prices.
    /// </summary>
    private static readonly Dictionary<string, int> SeedTiers = Prices(new[]
    {
        "BeechSeeds BirchSeeds", "CarrotSeeds FirCone PineCone Acorn", "TurnipSeeds VineGreenSeeds",
        "OnionSeeds", "Barley Flax", "MushroomJotunPuffs MushroomMagecap",
        "VineberrySeeds", "KaleSeeds OatSeeds PoteitrSeeds FirConeFrost"
    });
    /// <summary>
    /// The first group is tier 1 and the second tier 2; TryGetSeedTier also maps their _seed names
    /// here.
    /// </summary>
    private static readonly Dictionary<string, int> FarmerCrops = Prices(new[]
    {
        "solrenia_crop_oats solrenia_crop_radish solrenia_crop_cabbage",
        "solrenia_crop_peas solrenia_crop_leek"
    });
}
