/*
 * Builds the quartermaster's sale list from a fixed stock table, one trade entry per row, gated by
 * the boss key in that row. Each row's prefab is looked up by name, and rows whose prefab is
 * missing or has no `ItemDrop` are skipped. Each entry sells `Stack` items per purchase for
 * `Value` times `Quantity` coins. The offer list keeps the table's order, minus any skipped rows.
 */
namespace DvergrQuartermaster;

/// <summary>
/// Offer order follows the row order of `Stock`, so reordering rows reorders the trader's list.
/// Each row sets both what one purchase hands over (`Stack`) and its full price.
/// </summary>
internal static class GoodsCatalog
{
  // Stack format is { prefab, vanilla stack, Valheim value, stack quantity }.
  // Price is a stack's value times its quantity. Progression preserves
  // vanilla boss keys.
  private static readonly (string Prefab, int Stack, int Value, int Quantity, string RequiredKey)[] Stock =
      new (string, int, int, int, string)[]
      {
        // Current and early surplus.
        ("Hammer", 1, 8, 1, ""), ("AxeStone", 1, 18, 20, "defeated_eikthyr"), ("Club", 1, 12, 20, "defeated_eikthyr"),
        ("ShieldWood", 1, 28, 20, "defeated_eikthyr"), ("Torch", 1, 5, 5, "defeated_eikthyr"),
        ("ArmorRagsChest", 1, 13, 20, "defeated_eikthyr"), ("ArmorRagsLegs", 1, 13, 20, "defeated_eikthyr"),
        ("Wood", 10, 32, 5, "defeated_eikthyr"), ("RoundLog", 10, 140, 5, "defeated_gdking"),
        ("FineWood", 10, 160, 5, "defeated_gdking"), ("ElderBark", 10, 160, 5, "defeated_bonemass"),
        ("YggdrasilWood", 10, 200, 5, "defeated_queen"), ("Blackwood", 10, 225, 5, "defeated_fader"),
        ("Frostwood", 10, 200, 5, "defeated_frozenking"), ("Stone", 10, 25, 5, "defeated_eikthyr"),
        ("Flint", 10, 45, 5, "defeated_eikthyr"), ("Resin", 10, 35, 5, "defeated_eikthyr"),
        ("LeatherScraps", 5, 32, 5, "defeated_eikthyr"), ("DeerHide", 5, 36, 5, "defeated_eikthyr"),
        ("Feathers", 5, 28, 5, "defeated_eikthyr"), ("ArrowWood", 20, 24, 5, "defeated_eikthyr"),
        ("CookedMeat", 4, 32, 5, "defeated_eikthyr"), ("NeckTailGrilled", 4, 34, 5, "defeated_eikthyr"),
        ("Honey", 5, 30, 5, "defeated_eikthyr"), ("TrophyDeer", 1, 20, 20, "defeated_eikthyr"),
        ("Obsidian", 10, 180, 10, "defeated_dragon"), ("Crystal", 10, 225, 10, "defeated_dragon"),
        ("BlackMarble", 10, 200, 5, "defeated_queen"), ("Grausten", 10, 225, 5, "defeated_fader"),
        ("Tin", 1, 18, 10, "defeated_gdking"), ("Copper", 1, 24, 10, "defeated_gdking"),
        ("Bronze", 1, 54, 10, "defeated_gdking"), ("Iron", 1, 76, 10, "defeated_bonemass"),
        ("Silver", 1, 92, 10, "defeated_dragon"), ("BlackMetal", 1, 110, 10, "defeated_goblinking"),
        ("FlametalNew", 1, 140, 10, "defeated_fader"), ("Coal", 10, 48, 10, "defeated_gdking"),
        ("SurtlingCore", 1, 45, 10, "defeated_gdking"), ("BronzeNails", 20, 80, 10, "defeated_gdking"),
        ("GreydwarfEye", 10, 65, 5, "defeated_gdking"), ("BoneFragments", 10, 55, 5, "defeated_gdking"),
        ("PickaxeAntler", 1, 65, 20, "defeated_eikthyr"), ("AxeBronze", 1, 240, 20, "defeated_gdking"),
        ("MaceBronze", 1, 210, 5, "defeated_gdking"), ("ShieldBronzeBuckler", 1, 166, 20, "defeated_gdking"),
        ("ArmorBronzeChest", 1, 220, 20, "defeated_gdking"), ("ArmorBronzeLegs", 1, 220, 20, "defeated_gdking"),
        ("HelmetBronze", 1, 168, 20, "defeated_gdking"), ("ArrowFire", 20, 70, 5, "defeated_gdking"),
        ("QueensJam", 4, 74, 5, "defeated_gdking"), ("AncientSeed", 1, 45, 20, "defeated_gdking"),
        ("IronNails", 20, 112, 10, "defeated_bonemass"), ("Entrails", 5, 60, 5, "defeated_bonemass"),
        ("Guck", 5, 100, 5, "defeated_bonemass"), ("Chain", 1, 60, 10, "defeated_bonemass"),
        ("AxeIron", 1, 390, 20, "defeated_bonemass"), ("MaceIron", 1, 370, 5, "defeated_bonemass"),
        ("PickaxeIron", 1, 370, 20, "defeated_bonemass"), ("ShieldBanded", 1, 315, 20, "defeated_bonemass"),
        ("ArmorIronChest", 1, 360, 20, "defeated_bonemass"), ("ArmorIronLegs", 1, 360, 20, "defeated_bonemass"),
        ("HelmetIron", 1, 310, 20, "defeated_bonemass"), ("Sausages", 4, 102, 5, "defeated_bonemass"),
        ("TurnipStew", 4, 96, 5, "defeated_bonemass"), ("MeadPoisonResist", 3, 112, 5, "defeated_bonemass"),
        ("MeadFrostResist", 3, 112, 5, "defeated_bonemass"), ("WitheredBone", 5, 90, 20, "defeated_bonemass"),
        ("WolfPelt", 5, 136, 5, "defeated_dragon"), ("WolfFang", 5, 130, 5, "defeated_dragon"),
        ("FreezeGland", 5, 126, 5, "defeated_dragon"), ("SwordSilver", 1, 610, 20, "defeated_dragon"),
        ("ShieldSilver", 1, 470, 20, "defeated_dragon"), ("ArmorWolfChest", 1, 480, 20, "defeated_dragon"),
        ("ArmorWolfLegs", 1, 450, 20, "defeated_dragon"), ("HelmetDrake", 1, 380, 20, "defeated_dragon"),
        ("CapeWolf", 1, 320, 20, "defeated_dragon"), ("ArrowObsidian", 20, 133, 5, "defeated_dragon"), ("DragonEgg", 1, 175, 20, "defeated_dragon"),
        ("BarleyFlour", 10, 115, 10, "defeated_goblinking"), ("LinenThread", 10, 180, 10, "defeated_goblinking"),
        ("AxeBlackMetal", 1, 710, 20, "defeated_goblinking"), ("SwordBlackmetal", 1, 760, 20, "defeated_goblinking"),
        ("ShieldBlackmetal", 1, 640, 20, "defeated_goblinking"), ("ArmorPaddedCuirass", 1, 655, 20, "defeated_goblinking"),
        ("ArmorPaddedGreaves", 1, 650, 20, "defeated_goblinking"), ("HelmetPadded", 1, 540, 20, "defeated_goblinking"),
        ("Bread", 4, 125, 5, "defeated_goblinking"), ("LoxPie", 4, 190, 5, "defeated_goblinking"),
        ("GoblinTotem", 1, 180, 20, "defeated_goblinking"), ("Softtissue", 5, 180, 5, "defeated_queen"),
        ("BlackCore", 1, 134, 10, "defeated_queen"), ("Eitr", 5, 280, 10, "defeated_queen"),
        ("AxeJotunBane", 1, 900, 20, "defeated_queen"), ("SwordMistwalker", 1, 920, 20, "defeated_queen"),
        ("StaffFireball", 1, 930, 20, "defeated_queen"), ("StaffIceShards", 1, 880, 20, "defeated_queen"),
        ("ArmorCarapaceChest", 1, 820, 20, "defeated_queen"), ("ArmorCarapaceLegs", 1, 820, 20, "defeated_queen"),
        ("HelmetCarapace", 1, 690, 20, "defeated_queen"), ("BoltBone", 20, 140, 5, "defeated_queen"),
        ("BoltIron", 20, 250, 5, "defeated_queen"), ("MushroomOmelette", 4, 200, 5, "defeated_queen"),
        ("DvergrKeyFragment", 1, 135, 20, "defeated_queen"), ("DvergrKey", 1, 1040, 20, "defeated_queen"),
        ("AsksvinHide", 5, 270, 5, "defeated_fader"), ("AskBladder", 5, 270, 5, "defeated_fader"),
        ("CeramicPlate", 5, 220, 10, "defeated_fader"), ("MoltenCore", 1, 224, 10, "defeated_fader"),
        ("SwordNiedhogg", 1, 1400, 20, "defeated_fader"), ("StaffClusterbomb", 1, 1410, 20, "defeated_fader"),
        ("ArmorFlametalChest", 1, 1200, 20, "defeated_fader"), ("ArmorFlametalLegs", 1, 1200, 20, "defeated_fader"),
        ("HelmetFlametal", 1, 950, 20, "defeated_fader"), ("BellFragment", 1, 248, 20, "defeated_fader"),
        ("Bell", 1, 840, 20, "defeated_fader"),
      };

  /// <summary>
  /// Builds a new list on every call and never changes `Stock`, so callers may modify the result
  /// freely.
  /// </summary>
  internal static System.Collections.Generic.List<Trader.TradeItem> Offers()
  {
    // `Stock.Length` is only an upper bound on the capacity, because rows can be dropped below.
    var goods = new System.Collections.Generic.List<Trader.TradeItem>(Stock.Length);
    foreach (var stock in Stock)
    {
      // The lookup is by the exact prefab name in the row, so a misspelled or absent prefab
      // silently removes that offer.
      var prefab = DvergrContent.Find(stock.Prefab);
      ItemDrop item;
      // The Unity bool check treats null and destroyed objects alike as missing. Rows whose prefab
      // lacks an `ItemDrop` are skipped too, since the entry needs the item component.
      if (!prefab ||
          !prefab.TryGetComponent(out item))
        continue;
      // The display name comes from the item's own shared data, not from the row. The price is the
      // product of two table columns. For example, ("Wood", 10, 32, 5) sells 10 wood for 160, and
      // ("Iron", 1, 76, 10) sells one iron for 760. Buy effects get an empty list rather than
      // being left unset.
      goods.Add(new Trader.TradeItem
      {
        m_prefab = item,
        m_name = item.m_itemData.m_shared.m_name,
        m_stack = stock.Stack,
        m_price = stock.Value * stock.Quantity,
        m_requiredGlobalKey = stock.RequiredKey,
        m_tooltip = "",
        m_buyPlayerEffects = new()
      });
    }
    // The result can be shorter than `Stock`, and is empty when no prefab resolves.
    return goods;
  }
}
