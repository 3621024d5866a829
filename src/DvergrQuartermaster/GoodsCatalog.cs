using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DvergrQuartermaster
{
    /// <summary>Markups on real items (goods are NOT mod-made currency). Gated by world globals.</summary>
    internal static class GoodsCatalog
    {
        // (item, stack per purchase, price, required global key)
        private static readonly (string item, int stack, int price, string key)[] Stock =
        {
            ("Hammer", 1, 8, ""), ("AxeStone", 1, 18, ""), ("Club", 1, 12, ""),
            ("ShieldWood", 1, 28, ""), ("Torch", 1, 5, ""),
            ("ArmorRagsChest", 1, 13, ""), ("ArmorRagsLegs", 1, 13, ""),
            // Materials
            ("Wood", 10, 32, ""), ("RoundLog", 10, 140, "defeated_eikthyr"),
            ("FineWood", 10, 160, "defeated_eikthyr"), ("ElderBark", 10, 160, "defeated_gdking"),
            ("YggdrasilWood", 10, 200, "defeated_goblinking"), ("Blackwood", 10, 225, "defeated_queen"),
            ("Frostwood", 10, 200, "defeated_fader"), ("Stone", 10, 25, ""), ("Flint", 10, 45, ""),
            ("Resin", 10, 35, ""), ("LeatherScraps", 5, 32, ""), ("DeerHide", 5, 36, ""),
            ("Feathers", 5, 28, ""), ("ArrowWood", 20, 24, ""), ("CookedMeat", 4, 32, ""),
            ("NeckTailGrilled", 4, 34, ""), ("Honey", 5, 30, ""), ("TrophyDeer", 1, 20, ""),
            ("Obsidian", 10, 180, "defeated_bonemass"), ("Crystal", 10, 225, "defeated_bonemass"),
            ("BlackMarble", 10, 200, "defeated_goblinking"), ("Grausten", 10, 225, "defeated_queen"),
            // Metals
            ("Tin", 1, 18, "defeated_eikthyr"), ("Copper", 1, 24, "defeated_eikthyr"),
            ("Bronze", 1, 54, "defeated_eikthyr"), ("Iron", 1, 76, "defeated_gdking"),
            ("Silver", 1, 92, "defeated_bonemass"), ("BlackMetal", 1, 110, "defeated_dragon"),
            ("FlametalNew", 1, 140, "defeated_queen"), ("Coal", 10, 48, "defeated_eikthyr"),
            // Upgrade materials, each at its boss gate
            ("SurtlingCore", 1, 45, "defeated_eikthyr"), ("BronzeNails", 20, 80, "defeated_eikthyr"),
            ("GreydwarfEye", 10, 65, "defeated_eikthyr"), ("BoneFragments", 10, 55, "defeated_eikthyr"),
            // Gear, consumables and crafting goods by tier
            ("PickaxeAntler", 1, 65, "defeated_eikthyr"), ("AxeBronze", 1, 240, "defeated_eikthyr"),
            ("MaceBronze", 1, 210, "defeated_eikthyr"), ("ShieldBronzeBuckler", 1, 166, "defeated_eikthyr"),
            ("ArmorBronzeChest", 1, 220, "defeated_eikthyr"), ("ArmorBronzeLegs", 1, 220, "defeated_eikthyr"),
            ("HelmetBronze", 1, 168, "defeated_eikthyr"), ("ArrowFire", 20, 70, "defeated_eikthyr"),
            ("QueensJam", 4, 74, "defeated_eikthyr"), ("AncientSeed", 1, 45, "defeated_eikthyr"),
            ("IronNails", 20, 112, "defeated_gdking"), ("Entrails", 5, 60, "defeated_gdking"),
            ("Guck", 5, 100, "defeated_gdking"), ("Chain", 1, 60, "defeated_gdking"),
            ("AxeIron", 1, 390, "defeated_gdking"), ("MaceIron", 1, 370, "defeated_gdking"),
            ("PickaxeIron", 1, 370, "defeated_gdking"), ("ShieldBanded", 1, 315, "defeated_gdking"),
            ("ArmorIronChest", 1, 360, "defeated_gdking"), ("ArmorIronLegs", 1, 360, "defeated_gdking"),
            ("HelmetIron", 1, 310, "defeated_gdking"), ("Sausages", 4, 102, "defeated_gdking"),
            ("TurnipStew", 4, 96, "defeated_gdking"), ("MeadPoisonResist", 3, 112, "defeated_gdking"),
            ("MeadFrostResist", 3, 112, "defeated_gdking"), ("WitheredBone", 5, 90, "defeated_gdking"),
            ("WolfPelt", 5, 136, "defeated_bonemass"), ("WolfFang", 5, 130, "defeated_bonemass"),
            ("FreezeGland", 5, 126, "defeated_bonemass"), ("SwordSilver", 1, 610, "defeated_bonemass"),
            ("ShieldSilver", 1, 470, "defeated_bonemass"), ("ArmorWolfChest", 1, 480, "defeated_bonemass"),
            ("ArmorWolfLegs", 1, 450, "defeated_bonemass"), ("HelmetDrake", 1, 380, "defeated_bonemass"),
            ("CapeWolf", 1, 320, "defeated_bonemass"), ("ArrowObsidian", 20, 133, "defeated_bonemass"),
            ("DragonEgg", 1, 175, "defeated_bonemass"), ("BarleyFlour", 10, 115, "defeated_dragon"),
            ("LinenThread", 10, 180, "defeated_dragon"), ("AxeBlackMetal", 1, 710, "defeated_dragon"),
            ("SwordBlackmetal", 1, 760, "defeated_dragon"), ("ShieldBlackmetal", 1, 640, "defeated_dragon"),
            ("ArmorPaddedCuirass", 1, 655, "defeated_dragon"), ("ArmorPaddedGreaves", 1, 650, "defeated_dragon"),
            ("HelmetPadded", 1, 540, "defeated_dragon"), ("Bread", 4, 125, "defeated_dragon"),
            ("LoxPie", 4, 190, "defeated_dragon"), ("GoblinTotem", 1, 180, "defeated_dragon"),
            ("Softtissue", 5, 180, "defeated_goblinking"), ("BlackCore", 1, 134, "defeated_goblinking"),
            ("Eitr", 5, 280, "defeated_goblinking"), ("AxeJotunBane", 1, 900, "defeated_goblinking"),
            ("SwordMistwalker", 1, 920, "defeated_goblinking"), ("StaffFireball", 1, 930, "defeated_goblinking"),
            ("StaffIceShards", 1, 880, "defeated_goblinking"),
            ("ArmorCarapaceChest", 1, 820, "defeated_goblinking"), ("ArmorCarapaceLegs", 1, 820, "defeated_goblinking"),
            ("HelmetCarapace", 1, 690, "defeated_goblinking"), ("BoltBone", 20, 140, "defeated_goblinking"),
            ("BoltIron", 20, 250, "defeated_goblinking"), ("MushroomOmelette", 4, 200, "defeated_goblinking"),
            ("DvergrKeyFragment", 1, 135, "defeated_goblinking"), ("DvergrKey", 1, 1040, "defeated_goblinking"),
            ("AsksvinHide", 5, 270, "defeated_queen"), ("AskBladder", 5, 270, "defeated_queen"),
            ("CeramicPlate", 5, 220, "defeated_queen"), ("MoltenCore", 1, 224, "defeated_queen"),
            ("SwordNiedhogg", 1, 1400, "defeated_queen"), ("StaffClusterbomb", 1, 1410, "defeated_queen"),
            ("ArmorFlametalChest", 1, 1200, "defeated_queen"), ("ArmorFlametalLegs", 1, 1200, "defeated_queen"),
            ("HelmetFlametal", 1, 950, "defeated_queen"), ("BellFragment", 1, 248, "defeated_queen"),
            ("Bell", 1, 840, "defeated_queen"),
        };

        /// <summary>
        /// Builds the trader's list from Stock, in table order. Each price buys one lot of the
        /// stack size: ("Wood", 10, 32) sells 10 Wood for 32, and ("Tin", 1, 18) sells a single Tin
        /// for 18.
        /// </summary>
        internal static List<Trader.TradeItem> Offers()
        {
            // Sized for the full table. The result is shorter when entries are skipped below.
            List<Trader.TradeItem> offers = new(Stock.Length);
            foreach ((string item, int stack, int price, string key) in Stock)
            {
                GameObject prefab = DvergrContent.Find(item);
                // A name with no prefab, or a prefab without an ItemDrop, is skipped without
                // error, so a missing item only shortens the list.
                if (!prefab || !prefab.TryGetComponent(out ItemDrop drop)) continue;
                // The shown name comes from the item's shared data, not the table name. The key is
                // passed through unchanged as the required global key. Tooltip and buy effects get
                // empty values rather than being left null.
                offers.Add(new Trader.TradeItem
                {
                    m_prefab = drop, m_name = drop.m_itemData.m_shared.m_name, m_stack = stack, m_price = price,
                    m_requiredGlobalKey = key, m_tooltip = "", m_buyPlayerEffects = new EffectList()
                });
            }
            // A new list is built on every call, and Stock itself is never changed.
            return offers;
        }
    }
}
