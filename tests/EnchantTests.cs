/*
 * Checks how Epic Loot treats a packed ship item once the plug-in is loaded: which effects and
 * legendaries it is offered, how enchanting writes the ShipMagicState copy, which costs apply, how
 * gem shards are socketed or refused, and how corrupt state is rejected. Items come from
 * Game.Packed and Game.Magic; Magic applies magic JSON and then calls each change listener so the
 * plug-in can update its stored state. Refused is the reason text the socket manager gives back
 * when it turns a shard away.
 */
using System;
using System.IO;
using System.Linq;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.CraftingV2;
using EpicLoot.LegendarySystem;
using EpicLoot.ShardStones;
using Newtonsoft.Json;
using SyroNia.EpicShips;
using Xunit;
using static EpicShips.Tests.Game;

namespace EpicShips.Tests;

public sealed class EnchantTests : GameTest
{
  const string Refused = "This ship cannot accept that effect, duplicate gem, or missing required upgrade.";

  [Fact]
  public void PackedShipIsEnchantedWithShipEffectsOnly()
  {
    // A generic weapon effect and a named legendary are registered first so the assertions can
    // show the ship is not offered them.
    API.AddMagicEffect(JsonConvert.SerializeObject(new MagicItemEffectDefinition { Type = "ModifyDamage" }));
    UniqueLegendaryHelper.Legendaries.Add(new LegendaryInfo { ID = "UniqueSet" });
    var ship = Packed();
    Assert.True(EpicLoot.EpicLoot.CanBeMagicItem(ship));
    Assert.Equal("ready", ship.m_customData["PortableShips.State"]);
    // A Mythic roll offers 17 ship effects, none of them a gem effect and not the horn.
    var offered = MagicItemEffectDefinitions.GetAvailableEffects(ship, new MagicItem { Rarity = ItemRarity.Mythic }).Select(d => d.Type).ToList();
    Assert.Equal(17, offered.Count);
    Assert.All(offered, type => Assert.Empty(Catalog.ById[type].Gem));
    Assert.DoesNotContain("FHEpicShipsHorn", offered);

    // Enchanting also writes the Epic Loot JSON into the encoded state, with three values at Rare,
    // and tags the item as needing this plug-in to unpack.
    Assert.True(EpicLoot.EpicLoot.Enchant(ship, ItemRarity.Rare));
    var state = ShipMagicState.Decode(ship.m_customData[ShipMagicState.Key]);
    Assert.Equal(API.GetMagicItemJson(ship), state.Magic);
    Assert.Equal(3, state.Values().Count);
    Assert.Equal(EpicShipsPlugin.Id, ship.m_customData["PortableShips.RequiredAddons"]);

    // The ship gets only the generic legendary and mythic, while a sword also sees UniqueSet; the
    // ship cannot be sacrificed though the sword can.
    Assert.Same(UniqueLegendaryHelper.GenericLegendaryInfo, Assert.Single(UniqueLegendaryHelper.GetAvailableLegendaries(ship)));
    Assert.Same(UniqueLegendaryHelper.GenericLegendaryInfo, Assert.Single(UniqueLegendaryHelper.GetAvailableMythics(ship)));
    Assert.Equal(2, UniqueLegendaryHelper.GetAvailableLegendaries(Item("Sword")).Count);
    Assert.False(EpicLoot.EpicLoot.CanBeSacrificed(ship));
    Assert.True(EpicLoot.EpicLoot.CanBeSacrificed(Item("Sword")));
  }

  [Fact]
  public void ShipUnableToBePreparedIsNotMagic()
  {
    // The state was copied from another ship while this item carries no magic of its own and no
    // ready state, so it is neither magic nor offered any effect.
    var lost = Packed();
    lost.m_customData[ShipMagicState.Key] = new ShipMagicState { Magic = API.GetMagicItemJson(Magic(Packed(), ("Sail", 10))) }.Encode();
    lost.m_customData["PortableShips.RequiredAddons"] = EpicShipsPlugin.Id;
    Assert.False(EpicLoot.EpicLoot.CanBeMagicItem(lost));
    Assert.Empty(MagicItemEffectDefinitions.GetAvailableEffects(lost, new MagicItem()));
  }

  [Fact]
  public void ShipCostsUseToolEntriesOrTheFallback()
  {
    // Builds one Rare cost entry of two units for a list of item types; an entry with no types
    // still matches the ship, as the extract cost shows.
    static ItemTypeAmountConfig Entry(ItemRarity rarity, string item, params string[] types) => new() { Rarity = rarity, ItemTypes = types.ToList(), Cost = { new ItemAmountConfig { Item = item, Amount = 2 } } };
    EnchantCostsHelper.Config = new EnchantingCostsConfig
    {
      EnchantCosts = { Entry(ItemRarity.Rare, "Sword", "OneHandedWeapon"), Entry(ItemRarity.Rare, "Tool", "Tool") },
      AugmentCosts = { Entry(ItemRarity.Rare, "Tool", "Tool") },
      RuneExtractCosts = { Entry(ItemRarity.Rare, "Extract") },
      RuneEtchCosts = { Entry(ItemRarity.Rare, "Sword", "OneHandedWeapon"), Entry(ItemRarity.Rare, "Etch", "Tool") },
      ReAugmentCost = new ItemAmountConfig { Item = "Coins", Amount = 50 },
    };
    // At Rare the ship takes the Tool entry; at Epic, with no entry, it falls back to runestone,
    // dust and essence; a sword keeps its one-handed weapon entry.
    var ship = Magic(Packed(), ("Sail", 10), ("Row", 10));
    Assert.Equal("Tool", Assert.Single(EnchantCostsHelper.GetEnchantCost(ship, ItemRarity.Rare)).Item);
    Assert.Equal(new[] { "RunestoneEpic", "DustEpic", "EssenceEpic" }, EnchantCostsHelper.GetEnchantCost(ship, ItemRarity.Epic).Select(c => c.Item));
    Assert.Equal("Sword", Assert.Single(EnchantCostsHelper.GetEnchantCost(Item("Sword"), ItemRarity.Rare)).Item);

    Assert.Equal("Tool", Assert.Single(EnchantCostsHelper.GetAugmentCost(ship, ItemRarity.Rare, 0)).Item);
    // Once effect 0 is augmented, augmenting it again adds the ReAugmentCost coins without
    // changing the configured list; index 1 at Epic gets the shard, dust and essence fallback.
    var magic = ship.GetMagicItem()!; magic.AugmentedEffectIndices.Add(0);
    API.ApplyMagicItemJson(ship, JsonConvert.SerializeObject(magic));
    Assert.Equal(new[] { "Tool", "Coins" }, EnchantCostsHelper.GetAugmentCost(ship, ItemRarity.Rare, 0).Select(c => c.Item));
    Assert.Single(EnchantCostsHelper.Config.AugmentCosts[0].Cost);
    Assert.Equal(new[] { "ShardEpic", "DustEpic", "EssenceEpic" }, EnchantCostsHelper.GetAugmentCost(ship, ItemRarity.Epic, 1).Select(c => c.Item));

    Assert.Equal("Extract", Assert.Single(EnchantCostsHelper.GetRuneCost(ship, ItemRarity.Rare, RuneActions.Extract)).Item);
    Assert.Equal("Etch", Assert.Single(EnchantCostsHelper.GetRuneCost(ship, ItemRarity.Rare, RuneActions.Etch)).Item);
    // Rune costs have no fallback: an Epic extract with no entry throws.
    Assert.Throws<InvalidOperationException>(() => EnchantCostsHelper.GetRuneCost(ship, ItemRarity.Epic, RuneActions.Extract));
  }

  [Fact]
  public void ShardGemsGiveShipBonusesAndDuplicatesAreRefused()
  {
    var ship = Packed();
    // After an Epic enchant the red shard is accepted, giving a socket with the red gem effect at
    // the catalog's GemValue(3), and the encoded state records the same value.
    Assert.True(EpicLoot.EpicLoot.Enchant(ship, ItemRarity.Epic));
    string reason = "";
    Assert.True(ShardSocketManager.Socket(ship, Shard(ShardType.Red, ItemRarity.Epic), ref reason));
    var socket = Assert.Single(ship.GetMagicItem()!.Sockets)!;
    Assert.Equal("FHEpicShipsGemRed", socket.Effect!.EffectType);
    Assert.Equal(Catalog.ById["FHEpicShipsGemRed"].GemValue(3), socket.Effect.EffectValue);
    Assert.Equal(socket.Effect.EffectValue, ShipMagicState.Decode(ship.m_customData[ShipMagicState.Key]).Values()["FHEpicShipsGemRed"]);
    // The ship exposes no universal shard effect.
    Assert.Null(Shards.GetShardEffect(ship, ShardType.Universal));

    // A second red shard is refused as a duplicate with the Refused reason; a universal Mythic
    // shard is refused when it carries Immortal and accepted when it carries the grey gem.
    Assert.False(ShardSocketManager.Socket(ship, Shard(ShardType.Red, ItemRarity.Epic), ref reason));
    Assert.Equal(Refused, reason);
    var calm = Magic(Packed(), ("Sail", 10));
    reason = "";
    Assert.False(ShardSocketManager.Socket(calm, Shard(ShardType.Universal, ItemRarity.Mythic, new MagicItemEffect { EffectType = "FHEpicShipsImmortal", EffectValue = 1 }), ref reason));
    Assert.Equal(Refused, reason);
    Assert.True(ShardSocketManager.Socket(calm, Shard(ShardType.Universal, ItemRarity.Mythic, new MagicItemEffect { EffectType = "FHEpicShipsGemGrey", EffectValue = 10 }), ref reason));
  }

  [Fact]
  public void AllowedGuardsStateUpgradesAndExclusions()
  {
    // Passes the item and its current magic to the plug-in's gate for one catalog entry, named
    // without the FHEpicShips prefix.
    bool Allowed(ItemDrop.ItemData item, string key) => EpicShipsPlugin.Allowed(item, item.GetMagicItem(), Catalog.ById["FHEpicShips" + key]);
    var ship = Packed();
    // A packed ship needs PortableShips.State "ready" before Sail is allowed; Mist also needs the
    // HasWisp flag, the LongshipUpgrades text alone not being enough.
    Assert.False(Allowed(ship, "Sail"));
    ship.m_customData["PortableShips.State"] = "ready";
    Assert.True(Allowed(ship, "Sail"));
    ship.m_customData["PortableShips.LongshipUpgrades"] = "wisp";
    Assert.False(Allowed(ship, "Mist"));
    ship.m_customData["SyroNia.EpicShips.HasWisp"] = "1";
    Assert.True(Allowed(ship, "Mist"));

    // Each Magic call applies a new set of effects. With Hull and the moder gem present, Immortal
    // and Tailwind are blocked; with Immortal and Tailwind present, Hull and the moder gem are
    // blocked, while Sail stays open.
    Magic(ship, ("Hull", 20), ("GemModer", 20));
    Assert.False(Allowed(ship, "Immortal"));
    Assert.False(Allowed(ship, "Tailwind"));
    Magic(ship, ("Immortal", 1), ("Tailwind", 1));
    Assert.False(Allowed(ship, "Hull"));
    Assert.False(Allowed(ship, "GemModer"));
    Assert.True(Allowed(ship, "Sail"));
  }

  [Fact]
  public void ShipMagicStateRefusesBadData()
  {
    // Builds magic JSON around the given effect and socket arrays.
    string Magic(string effects, string sockets = "[]") => $"{{\"Version\":1,\"Rarity\":5,\"SocketCount\":4,\"Effects\":{effects},\"Sockets\":{sockets}}}";
    var state = new ShipMagicState { Magic = Magic("[{\"EffectType\":\"FHEpicShipsSail\",\"EffectValue\":10}]", "[{\"Effect\":{\"EffectType\":\"FHEpicShipsSail\",\"EffectValue\":5},\"SourceRarity\":5}]"), ShieldHealth = 5 };
    // An encode-decode round trip keeps the same magic, reads Sail as 10 and keeps shield health
    // 5.
    var copy = ShipMagicState.Decode(state.Encode());
    Assert.True(copy.SameRestoredMagic(state));
    Assert.Equal(10, copy.Values()["FHEpicShipsSail"]);
    Assert.Equal(5, copy.ShieldHealth);

    // Editing shield health inside the encoded text makes Decode throw; a gem effect outside a
    // socket, Sail at 16, and two sockets with the same gem each fail Validate.
    Assert.Throws<InvalidDataException>(() => ShipMagicState.Decode(state.Encode().Replace("\\\"ShieldHealth\\\":5", "\\\"ShieldHealth\\\":6")));
    Assert.Throws<InvalidDataException>(() => new ShipMagicState { Magic = Magic("[{\"EffectType\":\"FHEpicShipsGemRed\",\"EffectValue\":5}]") }.Validate());
    Assert.Throws<InvalidDataException>(() => new ShipMagicState { Magic = Magic("[{\"EffectType\":\"FHEpicShipsSail\",\"EffectValue\":16}]") }.Validate());
    var socket = "{\"Effect\":{\"EffectType\":\"FHEpicShipsGemRed\",\"EffectValue\":5},\"SourceRarity\":5}";
    Assert.Throws<InvalidDataException>(() => new ShipMagicState { Magic = Magic("[]", $"[{socket},{socket}]") }.Validate());
    // 15000 escaped quotes in the display name pass Validate but make Encode throw, so that size
    // limit is checked only when encoding.
    var huge = new ShipMagicState { Magic = Magic("[]").Replace("{", "{\"DisplayName\":\"" + string.Concat(Enumerable.Repeat("\\\"", 15000)) + "\",", StringComparison.Ordinal) };
    huge.Validate();
    Assert.Throws<InvalidDataException>(() => huge.Encode());
  }
}
