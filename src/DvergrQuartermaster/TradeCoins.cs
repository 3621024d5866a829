/*
 * Merchant pricing and coin handling. SpecialistStock builds the extra trade list for the crop and
 * hunting shops from fixed tables gated by world global keys. For hunting it also adds any known,
 * enabled bow or crossbow recipe. TradeCoins moves coins while keeping each stack's world level:
 * Debit spends them and records how many of each level were paid, and Return uses that record to
 * put the same levels back through Receive or a staged plan. TrophyPrices maps trophy names to
 * fixed prices built once from biome, rarity and difficulty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DvergrQuartermaster;

internal static class SpecialistStock
{
	internal static List<Trader.TradeItem> Available(DvergrMerchant.Shop shop, Player player)
	{
		// The crop shop starts from the player's discovered seeds, and every other shop starts
		// empty. The early return below can therefore still hand back the seed list.
		List<Trader.TradeItem> trades = shop == DvergrMerchant.Shop.Crops
			? MerchantCatalog.DiscoveredSeeds(player)
			: new List<Trader.TradeItem>();
		if (!player || !ObjectDB.instance || shop == DvergrMerchant.Shop.None)
			return trades;
		(string prefab, int price, string key)[] offers = shop == DvergrMerchant.Shop.Crops
			? Cultivators
			: shop == DvergrMerchant.Shop.Hunting ? HuntingWeapons : [];
		// An entry with an empty key is always offered. Otherwise the named global key must be set
		// in ZoneSystem.
		foreach ((string prefab, int price, string key) in offers)
		{
			GameObject source = ObjectDB.instance.GetItemPrefab(prefab);
			if (source && source.TryGetComponent(out ItemDrop item) &&
				(string.IsNullOrEmpty(key) || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(key))))
				trades.Add(Offer(item, price));
		}
		if (shop == DvergrMerchant.Shop.Hunting)
		{
			foreach (Recipe recipe in ObjectDB.instance.m_recipes)
			{
				ItemDrop item = recipe ? recipe.m_item : null;
				// Skips items already in the fixed table so the table's price stands for them.
				if (!item || !recipe.m_enabled || offers.Any(entry => entry.prefab == item.name))
					continue;
				ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
				if (!player.IsRecipeKnown(shared.m_name))
					continue;
				ItemDrop.ItemData.AnimationState animation = shared.m_animationState;
				Trader.TradeItem trade;
				// Only bow or crossbow recipes whose ammo is arrows or bolts qualify.
				if (animation is not (ItemDrop.ItemData.AnimationState.Bow or ItemDrop.ItemData.AnimationState.Crossbow) ||
					shared.m_ammoType is not ("$ammo_arrows" or "$ammo_bolts"))
					continue;
				// Price grows with crafting station level, e.g. level 2 gives 160 + 90 × 2 = 340.
				// If Offer has cached the item already, the earlier price is kept.
				trade = Offer(item, 160 + 90 * recipe.m_minStationLevel);
				// Offer returns one shared instance per item, so this reference check stops an
				// item from being listed twice.
				if (!trades.Contains(trade))
					trades.Add(trade);
			}
		}
		return trades;
	}

	private static Trader.TradeItem Offer(ItemDrop item, int price)
	{
		// The first price seen for an item is kept in OffersByItem for every later call and every
		// shop.
		if (OffersByItem.TryGetValue(item, out Trader.TradeItem existing))
			return existing;
		Trader.TradeItem trade = new()
		{
			m_prefab = item,
			m_name = item.m_itemData.m_shared.m_name,
			m_price = price,
			m_stack = 1,
			m_tooltip = "",
			m_buyPlayerEffects = new EffectList()
		};
		OffersByItem.Add(item, trade);
		return trade;
	}

	private static readonly (string prefab, int price, string key)[] Cultivators = new[]
	{
		("solrenia_wood_cultivator", 35, ""),
		("Cultivator", 180, "defeated_eikthyr")
	};

	private static readonly (string prefab, int price, string key)[] HuntingWeapons = new[]
	{
		("Bow", 45, ""),
		("BowFineWood", 180, "defeated_eikthyr"),
		("BowHuntsman", 420, "defeated_gdking"),
		("BowDraugrFang", 640, "defeated_bonemass"),
		("BowSpineSnap", 850, "defeated_goblinking"),
		("CrossbowArbalest", 850, "defeated_goblinking"),
		("BowAshlands", 1200, "defeated_queen"),
		("CrossbowRipper", 1200, "defeated_queen")
	};

	private static readonly Dictionary<ItemDrop, Trader.TradeItem> OffersByItem = new();
}

internal static class TradeCoins
{
	/// <summary>
	/// Spends only coins whose world level is at least minimumLevel and fits in a byte. It returns
	/// false with nothing changed if the prefab is missing, the amount is not positive or the total
	/// is short. Stacks are drained in inventory order. For example, 150 owed from a level-1 stack
	/// of 100 and a level-2 stack of 80 gives paid {1: 100, 2: 50} and leaves 30 in the second
	/// stack.
	/// </summary>
	internal static bool Debit(Inventory inventory, int amount, int minimumLevel, out Dictionary<byte, int> paid)
	{
		paid = null;
		GameObject prefab = ObjectDB.instance.GetItemPrefab("Coins");
		List<ItemDrop.ItemData> items = inventory.GetAllItems();
		ItemDrop.ItemData[] coins = items.Where(item =>
			item.m_worldLevel >= minimumLevel && item.m_worldLevel <= byte.MaxValue &&
			Matches(item, prefab, item.m_worldLevel)).ToArray();
		// Summing as long keeps many large stacks from overflowing the comparison.
		if (!prefab || amount <= 0 || coins.Sum(item => (long)item.m_stack) < amount)
			return false;
		paid = new Dictionary<byte, int>();
		foreach (ItemDrop.ItemData coin in coins)
		{
			int used = Math.Min(coin.m_stack, amount);
			byte level = (byte)coin.m_worldLevel;
			paid.TryGetValue(level, out int existing);
			paid[level] = existing + used;
			coin.m_stack -= used;
			amount -= used;
			// Emptied stacks are removed straight from the list GetAllItems returned.
			if (coin.m_stack == 0) items.Remove(coin);
			if (amount == 0) break;
		}
		return true;
	}

	/// <summary>
	/// Refunds what Debit recorded, all or nothing. A single level goes straight to Receive, which
	/// returns 0 unless everything fits. Several levels are staged together and applied only once
	/// every one has staged in full. With apply false it only answers whether the refund fits.
	/// </summary>
	internal static bool Return(Inventory inventory, Dictionary<byte, int> paid, bool apply)
	{
		if (paid.Count == 1)
		{
			KeyValuePair<byte, int> single = paid.Single();
			return Receive(inventory, single.Value, single.Key, apply) == single.Value;
		}
		GameObject prefab = ObjectDB.instance.GetItemPrefab("Coins");
		if (!prefab || !prefab.TryGetComponent(out ItemDrop source))
			return false;
		VaultInventoryPlan plan = new(inventory);
		foreach (KeyValuePair<byte, int> pair in paid)
		{
			// World level is stored per item, so each paid level gets its own coin template cloned
			// from the prefab's item data.
			ItemDrop.ItemData coin = source.m_itemData.Clone();
			coin.m_dropPrefab = prefab;
			coin.m_worldLevel = pair.Key;
			coin.m_pickedUp = true;
			if (plan.Stage(coin, pair.Value) != pair.Value) return false;
		}
		if (apply) plan.Apply();
		return true;
	}

	/// <summary>
	/// Returns how many coins fit when apply is false. When apply is true it adds all of them or
	/// none and returns the amount or 0. Partial stacks of the same kind are topped up first, then
	/// new stacks fill free slots. Only rows below TransferRows are used, and the slot held by
	/// vacated counts as free. Capacity is the free room in matching stacks plus stackLimit for
	/// each free slot.
	/// </summary>
	internal static int Receive(Inventory inventory, int amount, int level, bool apply, bool cheated = false,
		ItemDrop.ItemData vacated = null)
	{
		GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
		if (!coins || !coins.TryGetComponent(out ItemDrop source) || amount <= 0)
			return 0;
		List<ItemDrop.ItemData> inventoryItems = inventory.GetAllItems();
		ItemDrop.ItemData sample = source.m_itemData;
		int stackLimit = sample.m_shared.m_maxStackSize;
		int rows = QuartermasterPlugin.TransferRows(inventory);
		ItemDrop.ItemData[] stacks = inventoryItems.Where(item =>
			item.m_gridPos.y < rows && Matches(item, coins, level, cheated) && item.m_stack < stackLimit).ToArray();
		// Enumerates rows then columns, so new stacks land in row-major order.
		Vector2i[] empty = Enumerable.Range(0, rows).SelectMany(_ => Enumerable.Range(0, inventory.GetWidth())
				, (y, x) => new { y, x })
			.Select(grid => new { grid, occupant = inventory.GetItemAt(grid.x, grid.y) })
			.Where(slot => slot.occupant == null || slot.occupant == vacated)
			.Select(slot => new Vector2i(slot.grid.x, slot.grid.y)).ToArray();
		int capacity = stacks.Sum(item => stackLimit - item.m_stack) + empty.Length * stackLimit;
		if (!apply) return Math.Min(amount, capacity);
		if (capacity < amount) return 0;
		int remaining = amount;
		foreach (ItemDrop.ItemData stack in stacks)
		{
			int add = Math.Min(remaining, stackLimit - stack.m_stack);
			stack.m_stack += add;
			remaining -= add;
			if (remaining == 0) break;
		}
		foreach (Vector2i position in empty)
		{
			if (remaining == 0) break;
			// Every new stack is cloned from the prefab's item data and given the same level and
			// cheated flag that Matches used to pick the stacks to top up.
			ItemDrop.ItemData coin = sample.Clone();
			coin.m_dropPrefab = coins;
			coin.m_gridPos = position;
			coin.m_worldLevel = level;
			coin.m_pickedUp = true;
			coin.m_cheated = cheated;
			coin.m_stack = Math.Min(remaining, stackLimit);
			inventoryItems.Add(coin);
			remaining -= coin.m_stack;
		}
		return amount;
	}

	/// <summary>
	/// A coin matches only at exactly this level and cheated flag, with quality 1, not equipped and
	/// no custom data. Debit passes no cheated value, so cheated coins are never spent.
	/// </summary>
	private static bool Matches(ItemDrop.ItemData item, GameObject coins, int level, bool cheated = false)
	{
		return item.m_dropPrefab == coins && item.m_worldLevel == level && item.m_quality == 1 &&
			item.m_cheated == cheated && !item.m_equipped && item.m_customData.Count == 0;
	}
}

internal static class TrophyPrices
{
	/// <summary>
	/// Values run from 1 for Meadows to 8 for DeepNorth and act as exponents in BasePrice.
	/// </summary>
	private enum Biome
	{
		Meadows = 1,
		BlackForest,
		Swamp,
		Mountains,
		Plains,
		Mistlands,
		Ashlands,
		DeepNorth
	}

	internal static int For(string name)
	{
		// An unlisted trophy falls back to the Meadows base price of 2.
		return Prices.TryGetValue(name, out int price) ? price : BasePrice(Biome.Meadows);
	}

	private static int BasePrice(Biome biome)
	{
		// Doubles per biome: Meadows 2, BlackForest 4, Swamp 8, up to DeepNorth 256.
		return 1 << (int)biome;
	}

	private static Dictionary<string, int> BuildPrices()
	{
		Dictionary<string, int> prices = new(StringComparer.Ordinal);
		void Add(Biome biome, int rarity, int difficulty, params string[] trophies)
		{
			// For example, TrophyAbomination is Swamp 8 × rarity 5 × difficulty 5 = 200.
			int price = BasePrice(biome) * rarity * difficulty;
			// Dictionary.Add throws on a repeated trophy name, which would fail the static
			// initializer of Prices.
			foreach (string trophy in trophies) prices.Add(trophy, price);
		}
		void Boss(Biome biome, string trophy)
		{
			// Boss trophies double per biome starting at 120, e.g. TrophyEikthyr 120,
			// TrophyBonemass 480 and TrophyFader 120 << 6 = 7680.
			prices.Add(trophy, 120 << ((int)biome - 1));
		}

		Add(Biome.Meadows, 1, 1, "TrophyBoar", "TrophyDeer", "TrophyNeck");
		Add(Biome.Meadows, 3, 1, "TrophyDeerWhite");
		Boss(Biome.Meadows, "TrophyEikthyr");
		Add(Biome.BlackForest, 1, 1, "TrophyGreydwarf", "TrophySkeleton");
		Add(Biome.BlackForest, 1, 2, "TrophyGreydwarfShaman");
		Add(Biome.BlackForest, 2, 2, "TrophyGreydwarfBrute");
		Add(Biome.BlackForest, 3, 1, "TrophyGhost");
		Add(Biome.BlackForest, 3, 2, "TrophySkeletonPoison");
		Add(Biome.BlackForest, 1, 4, "TrophyForestTroll", "TrophyFrostTroll");
		Add(Biome.BlackForest, 2, 4, "TrophyBjorn", "TrophySkeletonHildir");
		Boss(Biome.BlackForest, "TrophyTheElder");
		Add(Biome.Swamp, 1, 1, "TrophyLeech", "TrophyBlob", "TrophyDraugr", "TrophyDraugrFem", "TrophySurtling");
		Add(Biome.Swamp, 2, 2, "TrophyDraugrElite");
		Add(Biome.Swamp, 3, 2, "TrophyWraith");
		Add(Biome.Swamp, 4, 2, "TrophyKvastur");
		Add(Biome.Swamp, 3, 3, "TrophyWrithan");
		Add(Biome.Swamp, 5, 5, "TrophyAbomination");
		Boss(Biome.Swamp, "TrophyBonemass");
		Add(Biome.Mountains, 1, 1, "TrophyBlob_Frost", "TrophyWolf", "TrophyHatchling");
		Add(Biome.Mountains, 2, 1, "TrophyUlv");
		Add(Biome.Mountains, 2, 2, "TrophyFenring", "TrophyCultist");
		Add(Biome.Mountains, 3, 3, "TrophySGolem");
		Add(Biome.Mountains, 2, 5, "TrophyCultist_Hildir");
		Boss(Biome.Mountains, "TrophyDragonQueen");
		Add(Biome.Plains, 1, 1, "TrophyGoblin");
		Add(Biome.Plains, 2, 1, "TrophyDeathsquito");
		Add(Biome.Plains, 1, 2, "TrophyGoblinShaman");
		Add(Biome.Plains, 2, 2, "TrophyGrowth");
		Add(Biome.Plains, 1, 3, "TrophyLox");
		Add(Biome.Plains, 2, 3, "TrophyGoblinBrute");
		Add(Biome.Plains, 2, 4, "TrophyBjornUndead", "TrophyGoblinBruteBrosShaman");
		Add(Biome.Plains, 2, 5, "TrophyGoblinBruteBrosBrute");
		Boss(Biome.Plains, "TrophyGoblinKing");
		Add(Biome.Mistlands, 1, 1, "TrophyHare", "TrophyTick");
		Add(Biome.Mistlands, 2, 1, "TrophySeeker");
		Add(Biome.Mistlands, 2, 2, "TrophyDvergr");
		Add(Biome.Mistlands, 1, 4, "TrophyGjall");
		Add(Biome.Mistlands, 2, 4, "TrophySeekerBrute");
		Boss(Biome.Mistlands, "TrophySeekerQueen");
		Add(Biome.Ashlands, 1, 1, "TrophyBlob_Lava", "TrophyVolture");
		Add(Biome.Ashlands, 1, 2, "TrophyAsksvin", "TrophyCharredArcher");
		Add(Biome.Ashlands, 1, 3, "TrophyCharredMage", "TrophyCharredMelee");
		Add(Biome.Ashlands, 2, 3, "TrophyFallenValkyrie", "TrophyMorgen");
		Boss(Biome.Ashlands, "TrophyFader");
		Add(Biome.DeepNorth, 1, 1, "TrophyBlob_Morkhalla", "TrophyElaking", "TrophySeal");
		Add(Biome.DeepNorth, 1, 2, "TrophyMoose");
		Add(Biome.DeepNorth, 2, 2, "TrophyJotunWitch");
		Add(Biome.DeepNorth, 2, 3, "TrophyJotunWarrior", "TrophyMole", "TrophyBarka");
		// Serpents get their own biome base, e.g. TrophySerpent is 8 × 2 × 3 = 48 and
		// TrophyBonemawSerpent is 128 × 1 × 4 = 512.
		Add(Biome.Swamp, 2, 3, "TrophySerpent");
		Add(Biome.Ashlands, 1, 4, "TrophyBonemawSerpent");
		return prices;
	}

	private static readonly Dictionary<string, int> Prices = BuildPrices();
}
