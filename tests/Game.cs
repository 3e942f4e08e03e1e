using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using EpicLoot;
using EpicLoot.ShardStones;
using Newtonsoft.Json;
using PortableShips;
using SyroNia.EpicShips;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("EpicShips.Tests.LoadTestsLast", "EpicShips.Tests")]

namespace EpicShips.Tests;

/// <summary>The stand-in game, started once with the plug-in loaded through the stand-in loader.</summary>
static class Game
{
  static EpicShipsPlugin? plugin;
  internal static EpicShipsPlugin Start()
  {
    if (plugin) return plugin!;
    var host = new GameObject("_GameMain");
    host.AddComponent<ZNet>(); host.AddComponent<ObjectDB>(); host.AddComponent<ZNetScene>(); host.AddComponent<EnvMan>();
    return plugin = Chainloader.Load<EpicShipsPlugin>();
  }

  static float nextPlace;
  /// <summary>Unpacks a Karve holding these effects, far from every other ship, and starts it.</summary>
  internal static Ship Launch(params (string key, float value)[] effects)
  {
    var ship = ShipAddonAPI.Unpack(Magic(Packed(), effects), new Vector3(nextPlace += 1000, 0, 0));
    Engine.Step(.1f);
    return ship;
  }
  internal static ZDO Zdo(Component ship) => ship.GetComponent<ZNetView>().GetZDO();

  internal static ItemDrop.ItemData Item(string prefab) => new() { m_dropPrefab = new GameObject(prefab) };
  internal static ItemDrop.ItemData Packed() => Item("PortableShips_PackedKarve");

  /// <summary>Gives the item Epic Loot magic holding these ship effects, as an Epic Loot change does; gem effects go into sockets.</summary>
  internal static ItemDrop.ItemData Magic(ItemDrop.ItemData item, params (string key, float value)[] effects)
  {
    var magic = new MagicItem { Rarity = ItemRarity.Mythic, SocketCount = 16 };
    foreach (var (key, value) in effects)
    {
      var effect = new MagicItemEffect { EffectType = "FHEpicShips" + key, EffectValue = value };
      if (!key.StartsWith("Gem")) magic.Effects.Add(effect);
      else { var type = Enum.Parse<ShardType>(key[3..]); magic.Sockets.Add(new MagicItemSocket { Effect = effect, ShardType = type, SourceRarity = ItemRarity.Mythic, SourcePrefab = Shard(type, ItemRarity.Mythic).m_dropPrefab.name }); }
    }
    Assert.True(API.ApplyMagicItemJson(item, JsonConvert.SerializeObject(magic)));
    foreach (var listener in API.MagicItemChangedListeners) listener(item, "Test");
    return item;
  }

  /// <summary>A shard item, its prefab known to ObjectDB.</summary>
  internal static ItemDrop.ItemData Shard(ShardType type, ItemRarity rarity, MagicItemEffect? effect = null)
  {
    var shard = Item("Shard" + type);
    if (!ObjectDB.instance.GetItemPrefab(shard.m_dropPrefab.name)) ObjectDB.instance.m_items.Add(shard.m_dropPrefab);
    shard.m_customData[EpicLoot.ShardStones.Shard.Key] = JsonConvert.SerializeObject(new Shard { Type = type, Rarity = rarity, Effect = effect });
    return shard;
  }
}

public abstract class GameTest
{
  protected GameTest() => Game.Start();
}

/// <summary>The load test unloads the plug-in, so it runs after every other test.</summary>
public sealed class LoadTestsLast : ITestCollectionOrderer
{
  public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) => collections.OrderBy(c => c.DisplayName.EndsWith(nameof(LoadTests)));
}
