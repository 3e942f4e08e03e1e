/*
 * Harmony patches that let EpicLoot enchant packed PortableShips items, while other items go to
 * the original methods unchanged. Each patch first checks EpicShipsPlugin.IsShip and returns early
 * for non-ships. For ships, prefixes set __result and return false to skip the original, and
 * postfixes rewrite what the original produced. A ship must pass ShipAddonAPI.PreparePackedItem
 * before it counts as enchantable, gets effects or accepts sockets, and the effect, gem and socket
 * patches all resolve effects through Catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.LegendarySystem;
using EpicLoot.ShardStones;
using EpicLoot.CraftingV2;
using HarmonyLib;
using static ItemDrop;
using PortableShips;

namespace SyroNia.EpicShips
{
    [HarmonyPatch(typeof(UniqueLegendaryHelper),nameof(UniqueLegendaryHelper.GetAvailableLegendaries))]
    internal static class ShipLegendaryPool
    {
        /// <summary>
        /// Ships get only the generic legendary entry in their legendary pool.
        /// </summary>
        private static bool Prefix(ItemData baseItem,ref IList<LegendaryInfo> __result)
        {
            if(!EpicShipsPlugin.IsShip(baseItem))return true;
            __result = new List<LegendaryInfo>{UniqueLegendaryHelper.GenericLegendaryInfo};
            return false;
        }
    }

    [HarmonyPatch(typeof(UniqueLegendaryHelper),nameof(UniqueLegendaryHelper.GetAvailableMythics))]
    internal static class ShipMythicPool
    {
        /// <summary>
        /// The same restriction applies to mythic rolls.
        /// </summary>
        private static bool Prefix(ItemData baseItem,ref IList<LegendaryInfo> __result)
        {
            if(!EpicShipsPlugin.IsShip(baseItem))return true;
            __result = new List<LegendaryInfo>{UniqueLegendaryHelper.GenericLegendaryInfo};
            return false;
        }
    }

    [HarmonyPatch(typeof(EnchantCostsHelper),nameof(EnchantCostsHelper.GetEnchantCost))]
    internal static class ShipEnchantCosts
    {
        /// <summary>
        /// Runs after the original and replaces its result with the first enchant cost for this
        /// rarity whose item types include Tool. Without one, it builds Runestone, Dust and Essence
        /// item names from the rarity's enum name.
        /// </summary>
        private static void Postfix(ItemData item,ItemRarity rarity,ref List<ItemAmountConfig> __result)
        {
            if(!EpicShipsPlugin.IsShip(item))return;
            var cost=EnchantCostsHelper.Config.EnchantCosts.FirstOrDefault(c=>c.Rarity==rarity&&c.ItemTypes!=null&&c.ItemTypes.Contains("Tool"));
            __result=cost?.Cost??new List<ItemAmountConfig>{new ItemAmountConfig{Item="Runestone"+rarity,Amount=1},new ItemAmountConfig{Item="Dust"+rarity,Amount=5},new ItemAmountConfig{Item="Essence"+rarity,Amount=5}};
        }
    }

    [HarmonyPatch(typeof(EnchantCostsHelper),nameof(EnchantCostsHelper.GetAugmentCost))]
    internal static class ShipAugmentCosts
    {
        private static bool Prefix(ItemData item,ItemRarity rarity,int recipeEffectIndex,ref List<ItemAmountConfig> __result)
        {
            if(!EpicShipsPlugin.IsShip(item))return true;
            var cost=EnchantCostsHelper.Config.AugmentCosts.FirstOrDefault(c=>c.Rarity==rarity&&c.ItemTypes!=null&&c.ItemTypes.Contains("Tool"));
            // ToList copies the configured list, so the re-augment entry added below does not
            // change the shared config.
            __result=cost==null?new List<ItemAmountConfig>{new ItemAmountConfig{Item="Shard"+rarity,Amount=1},new ItemAmountConfig{Item="Dust"+rarity,Amount=1},new ItemAmountConfig{Item="Essence"+rarity,Amount=1}}:cost.Cost.ToList();
            // The re-augment cost is added only when the effect at this index is already
            // augmented.
            if(item.GetMagicItem()!=null&&item.GetMagicItem().IsEffectAugmented(recipeEffectIndex)){var reCost=EnchantCostsHelper.GetReAugmentCost(item,recipeEffectIndex);if(reCost!=null)__result.Add(reCost);}
            return false;
        }
    }

    [HarmonyPatch(typeof(EnchantCostsHelper),nameof(EnchantCostsHelper.GetRuneCost))]
    internal static class ShipRuneCosts
    {
        private static bool Prefix(ItemData item,ItemRarity rarity,RuneActions operation,ref List<ItemAmountConfig> __result)
        {
            if(!EpicShipsPlugin.IsShip(item))return true;
            // Extract and etch costs come from separate tables, and here an entry with no item
            // types also matches.
            var cost=(operation==RuneActions.Extract?EnchantCostsHelper.Config.RuneExtractCosts:EnchantCostsHelper.Config.RuneEtchCosts)
                .FirstOrDefault(c=>c.Rarity==rarity&&(c.ItemTypes==null||c.ItemTypes.Count==0||c.ItemTypes.Contains("Tool")));
            // Enchant and augment costs have a fallback, but rune costs do not, so a missing entry
            // throws instead of returning a cost.
            if(cost==null)throw new InvalidOperationException("No configured rune recipe for ship rarity "+rarity);
            __result=cost.Cost.ToList();
            return false;
        }
    }

    [HarmonyPatch(typeof(global::EpicLoot.EpicLoot),nameof(global::EpicLoot.EpicLoot.CanBeMagicItem))]
    internal static class ShipEnchantEligibility
    {
        /// <summary>
        /// A ship is enchantable exactly when PreparePackedItem succeeds.
        /// </summary>
        private static bool Prefix(ItemData item,ref bool __result){if(!EpicShipsPlugin.IsShip(item))return true;__result=ShipAddonAPI.PreparePackedItem(item);return false;}
    }

    [HarmonyPatch(typeof(MagicItemEffectDefinitions),nameof(MagicItemEffectDefinitions.GetAvailableEffects))]
    internal static class ShipEffectPool
    {
        private static void Postfix(ItemData itemData,ref List<MagicItemEffectDefinition> __result)
        {
            if(!EpicShipsPlugin.IsShip(itemData))return;
            // An unprepared ship gets an empty effect pool.
            if(!ShipAddonAPI.PreparePackedItem(itemData)){__result.Clear();return;}
            // Keeps only catalog effects without a Gem, so gem effects come only from sockets and
            // no other EpicLoot effect rolls on ships.
            __result.RemoveAll(d=>!Catalog.ById.TryGetValue(d.Type,out var e)||e.Gem.Length>0);
        }
    }

    [HarmonyPatch(typeof(Shards),nameof(Shards.GetShardEffect))]
    internal static class ShipGemEffects
    {
        private static bool Prefix(ItemData item,ShardType color,ref ShardEffectDefinition __result)
        {
            if(!EpicShipsPlugin.IsShip(item))return true;
            // Matches the shard enum's name against Gem; with no match the original is still
            // skipped and null is returned.
            var e=Catalog.All.FirstOrDefault(x=>x.Gem==color.ToString());
            if(e==null){__result=null;return false;}
            __result=new ShardEffectDefinition{EffectType=e.Id};
            // Rarities below MinimumRarity get no value; for example, GemFader (5..15, min 4) gets
            // 5 at rarity 4 and 15 at rarity 5.
            for(int r=e.MinimumRarity;r<6;r++)__result.ValuesPerRarity[(ItemRarity)r]=e.GemValue(r);
            return false;
        }
    }

    [HarmonyPatch(typeof(ShardSocketManager),nameof(ShardSocketManager.CanSocket))]
    internal static class GuardShipSockets
    {
        /// <summary>
        /// This shard value is treated as a wildcard color below.
        /// </summary>
        private const ShardType UniversalShard=(ShardType)97;

        private static bool Prefix(ItemData equipment,ItemData input,ref string reason,ref bool __result)
        {
            if(!EpicShipsPlugin.IsShip(equipment))return true;
            bool prepared=ShipAddonAPI.PreparePackedItem(equipment);
            MagicItem magic=equipment.GetMagicItem();
            // Order matters: the socketed effect is resolved only for a prepared ship with a magic
            // item, and its spec must be in the catalog and pass Allowed. The wildcard shard skips
            // the duplicate check but cannot carry Immortal or Tailwind. Any other color is
            // refused if a socket already holds it; null sockets are ignored.
            if(prepared&&magic!=null&&ShardSocketManager.ResolveSocketedEffect(equipment,input,out MagicItemEffect effect,out ShardType color,out _)&&effect!=null&&Catalog.ById.TryGetValue(effect.EffectType,out EffectSpec spec)&&EpicShipsPlugin.Allowed(equipment,magic,spec)
                &&!(color==UniversalShard&&(spec.Key=="Immortal"||spec.Key=="Tailwind"))
                &&(color==UniversalShard||magic.Sockets.All(s=>s?.ShardType!=color)))return true;
            // Every failed condition shares this one reason text.
            reason="This ship cannot accept that effect, duplicate gem, or missing required upgrade.";__result=false;return false;
        }
    }
}
