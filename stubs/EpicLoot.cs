// Stand-in for the Epic Loot 0.14.13 mod: a small working replacement, not the mod. It keeps what other mods
// register (effects, requirement guards, sacrifice filters, changed listeners), keeps an item's magic as JSON in its
// custom data, and prices, enchants and sockets items.
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot.CraftingV2;
using EpicLoot.ShardStones;
using Newtonsoft.Json;
using ItemData = ItemDrop.ItemData;

namespace EpicLoot
{
public enum ItemRarity { Common, Magic, Rare, Epic, Legendary, Mythic }

public static class API
{
  public static readonly Dictionary<string,Func<ItemData,bool>> SacrificeFilters = new();
  public static readonly List<Action<ItemData,string>> MagicItemChangedListeners = new();
  public static readonly Dictionary<string,Func<ItemData,object,string,bool,bool,bool,bool>> EffectRequirements = new();
  public static string GetPluginVersion() => EpicLoot.Version;
  public static void RegisterSacrificeFilter(string id, Func<ItemData,bool> filter) => SacrificeFilters[id] = filter;
  public static void AddMagicItemChangedListener(Action<ItemData,string> listener) => MagicItemChangedListeners.Add(listener);
  public static void RemoveMagicItemChangedListener(Action<ItemData,string> listener) => MagicItemChangedListeners.Remove(listener);
  public static string GetMagicItemJson(ItemData item) => item.m_customData.TryGetValue(MagicItem.Key, out var json) ? json : "";
  public static bool ApplyMagicItemJson(ItemData item, string json)
  {
    try { var magic = JsonConvert.DeserializeObject<MagicItem>(json); magic?.Save(item); return magic != null; }
    catch (JsonException) { return false; }
  }
  public static void RegisterMagicEffectRequirement(string id, Func<ItemData,object,string,bool,bool,bool,bool> requirement) => EffectRequirements[id] = requirement;
  /// <summary>Returns the new effect's Type, or "" when the JSON names no Type or one already held.</summary>
  public static string AddMagicEffect(string json)
  {
    var definition = JsonConvert.DeserializeObject<MagicItemEffectDefinition>(json);
    return definition != null && definition.Type.Length > 0 && MagicItemEffectDefinitions.AllDefinitions.TryAdd(definition.Type, definition) ? definition.Type : "";
  }
}

public static class EpicLoot
{
  public const string Version = "0.14.13";
  static readonly Random random = new();
  /// <summary>Equipment, which does not stack, can be magic.</summary>
  public static bool CanBeMagicItem(ItemData item) => item.m_shared.m_maxStackSize == 1;
  /// <summary>Host: the enchanting table. One effect per rarity step is drawn by weight from the available effects and
  /// rolled within the rarity's band in steps of its increment.</summary>
  public static bool Enchant(ItemData item, ItemRarity rarity)
  {
    if (!CanBeMagicItem(item)) return false;
    var magic = new MagicItem { Rarity = rarity, SocketCount = (int)rarity + 1 };
    for (int n = 0; n <= (int)rarity && MagicItemEffectDefinitions.GetAvailableEffects(item, magic) is { Count: > 0 } pool; n++)
    {
      var pick = random.NextDouble() * pool.Sum(d => d.SelectionWeight);
      var definition = pool.FirstOrDefault(d => (pick -= d.SelectionWeight) < 0) ?? pool[^1];
      var band = definition.ValuesPerRarity.Get(rarity);
      magic.Effects.Add(new MagicItemEffect { EffectType = definition.Type, EffectValue = band == null ? 0 : band.MinValue + band.Increment * random.Next((int)((band.MaxValue - band.MinValue) / band.Increment) + 1) });
    }
    Changed(item, magic, "Enchant");
    return true;
  }
  /// <summary>Host: the sacrifice check asks every registered filter.</summary>
  public static bool CanBeSacrificed(ItemData item) => API.SacrificeFilters.Values.All(allowed => allowed(item));
  internal static void Changed(ItemData item, MagicItem magic, string reason)
  {
    magic.Save(item);
    foreach (var listener in API.MagicItemChangedListeners.ToArray()) listener(item, reason);
  }
}

public class MagicItem
{
  public const string Key = "EpicLoot.MagicItem";
  public int Version = 1;
  public ItemRarity Rarity;
  public List<MagicItemEffect> Effects = new();
  public List<MagicItemSocket?> Sockets = new();
  public int SocketCount;
  public bool IsUnidentified;
  public string? DisplayName;
  public List<int> AugmentedEffectIndices = new();
  public bool IsEffectAugmented(int index) => AugmentedEffectIndices.Contains(index);
  internal void Save(ItemData item) => item.m_customData[Key] = JsonConvert.SerializeObject(this);
}

public class MagicItemEffect
{
  public string EffectType = "";
  public float EffectValue;
}

public class MagicItemSocket
{
  public MagicItemEffect? Effect;
  public ShardType ShardType;
  public ItemRarity SourceRarity;
  public string SourcePrefab = "";
}

public static class ItemDataExtensions
{
  public static MagicItem? GetMagicItem(this ItemData item) => API.GetMagicItemJson(item) is { Length: > 0 } json ? JsonConvert.DeserializeObject<MagicItem>(json) : null;
}

public class MagicItemEffectDefinition
{
  public string Type = "", DisplayText = "", Description = "";
  public float SelectionWeight = 1;
  public bool CanBeAugmented, CanBeRunified;
  public MagicItemEffectRequirements Requirements = new();
  public ValuesPerRarityDef ValuesPerRarity = new();
  public class ValueDef { public float MinValue, MaxValue, Increment; }
  public class ValuesPerRarityDef
  {
    public ValueDef? Common, Magic, Rare, Epic, Legendary, Mythic;
    internal ValueDef? Get(ItemRarity rarity) => (ValueDef?)GetType().GetField(rarity.ToString())!.GetValue(this);
  }
}

public class MagicItemEffectRequirements
{
  public bool NoRoll, ExclusiveSelf;
  public List<string> ExternalRequirements = new();
  public List<ItemRarity> AllowedRarities = new();
}

public static class MagicItemEffectDefinitions
{
  public static readonly Dictionary<string,MagicItemEffectDefinition> AllDefinitions = new();
  /// <summary>The effects that may roll on the item at its magic's rarity.</summary>
  public static List<MagicItemEffectDefinition> GetAvailableEffects(ItemData itemData, MagicItem magicItem) => AllDefinitions.Values.Where(d =>
    !d.Requirements.NoRoll && (d.Requirements.AllowedRarities.Count == 0 || d.Requirements.AllowedRarities.Contains(magicItem.Rarity)) &&
    d.Requirements.ExternalRequirements.All(id => API.EffectRequirements.TryGetValue(id, out var allowed) && allowed(itemData, magicItem, d.Type, false, false, false)) &&
    !(d.Requirements.ExclusiveSelf && magicItem.Effects.Any(e => e.EffectType == d.Type))).ToList();
}
}

namespace EpicLoot.Crafting
{
public class ItemAmountConfig
{
  public string Item = "";
  public int Amount;
}

public class ItemTypeAmountConfig
{
  public ItemRarity Rarity;
  public List<string>? ItemTypes;
  public List<ItemAmountConfig> Cost = new();
}

public class EnchantingCostsConfig
{
  public List<ItemTypeAmountConfig> EnchantCosts = new(), AugmentCosts = new(), RuneExtractCosts = new(), RuneEtchCosts = new();
  public ItemAmountConfig? ReAugmentCost;
}

public static class EnchantCostsHelper
{
  public static EnchantingCostsConfig Config = new();
  static List<ItemAmountConfig> Find(List<ItemTypeAmountConfig> costs, ItemRarity rarity) => costs.FirstOrDefault(c => c.Rarity == rarity)?.Cost.ToList() ?? new();
  public static List<ItemAmountConfig> GetEnchantCost(ItemData item, ItemRarity rarity) => Find(Config.EnchantCosts, rarity);
  public static List<ItemAmountConfig> GetAugmentCost(ItemData item, ItemRarity rarity, int recipeEffectIndex) => Find(Config.AugmentCosts, rarity);
  public static ItemAmountConfig? GetReAugmentCost(ItemData item, int indexToAugment) => Config.ReAugmentCost;
  public static List<ItemAmountConfig> GetRuneCost(ItemData item, ItemRarity rarity, RuneActions operation) => Find(operation == RuneActions.Extract ? Config.RuneExtractCosts : Config.RuneEtchCosts, rarity);
}
}

namespace EpicLoot.CraftingV2
{
public enum RuneActions { Extract, Etch }
}

namespace EpicLoot.LegendarySystem
{
public class LegendaryInfo { public string ID = ""; }

public static class UniqueLegendaryHelper
{
  public static readonly LegendaryInfo GenericLegendaryInfo = new() { ID = "GenericLegendary" };
  public static readonly List<LegendaryInfo> Legendaries = new(), Mythics = new();
  public static IList<LegendaryInfo> GetAvailableLegendaries(ItemData baseItem) => Legendaries.Append(GenericLegendaryInfo).ToList();
  public static IList<LegendaryInfo> GetAvailableMythics(ItemData baseItem) => Mythics.Append(GenericLegendaryInfo).ToList();
}
}

namespace EpicLoot.ShardStones
{
public enum ShardType
{
  Red, Yellow, Cyan, Orange, Pink, Black, White, Green, Purple, Grey, DarkRed, DarkGreen, DarkBlue, DarkPurple,
  Golden, LightBlue, LightGreen, Peach, Firewalker, Stormcaller, Eikthyr, Elder, Bonemass, Moder, Yagluth, Queen, Fader,
  Universal = 97
}

public class ShardEffectDefinition
{
  public string EffectType = "";
  public Dictionary<ItemRarity,float> ValuesPerRarity = new();
}

public static class Shards
{
  public static readonly Dictionary<ShardType,ShardEffectDefinition> Definitions = new();
  public static ShardEffectDefinition? GetShardEffect(ItemData item, ShardType color) => Definitions.GetValueOrDefault(color);
}

/// <summary>What a shard item carries in its custom data: its colour and rarity, and for the universal shard its effect.</summary>
public class Shard
{
  public const string Key = "EpicLoot.Shard";
  public ShardType Type;
  public ItemRarity Rarity;
  public MagicItemEffect? Effect;
}

public static class ShardSocketManager
{
  public static bool CanSocket(ItemData equipment, ItemData input, ref string reason)
  {
    var magic = equipment.GetMagicItem();
    if (magic != null && magic.Sockets.Count < magic.SocketCount && input.m_customData.ContainsKey(Shard.Key)) return true;
    reason = "No free socket for this shard.";
    return false;
  }
  public static bool ResolveSocketedEffect(ItemData equipment, ItemData input, out MagicItemEffect? effect, out ShardType color, out ItemRarity rarity)
  {
    var shard = input.m_customData.TryGetValue(Shard.Key, out var json) ? JsonConvert.DeserializeObject<Shard>(json) : null;
    color = shard?.Type ?? default; rarity = shard?.Rarity ?? default; effect = shard?.Effect;
    if (shard != null && color != ShardType.Universal)
      effect = Shards.GetShardEffect(equipment, color) is { } definition && definition.ValuesPerRarity.TryGetValue(rarity, out var value) ? new MagicItemEffect { EffectType = definition.EffectType, EffectValue = value } : null;
    return effect != null;
  }
  /// <summary>Host: socketing a shard into an item.</summary>
  public static bool Socket(ItemData equipment, ItemData input, ref string reason)
  {
    if (!CanSocket(equipment, input, ref reason) || !ResolveSocketedEffect(equipment, input, out var effect, out var color, out var rarity)) return false;
    var magic = equipment.GetMagicItem()!;
    magic.Sockets.Add(new MagicItemSocket { Effect = effect, ShardType = color, SourceRarity = rarity, SourcePrefab = input.m_dropPrefab.name });
    EpicLoot.Changed(equipment, magic, "Socket");
    return true;
  }
}
}
