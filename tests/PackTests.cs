/*
 * Packs and unpacks an enchanted ship through PortableShips to see that magic, name and wisp
 * survive and that tampered items are refused with no side effect, then checks the hooks for ship
 * health, shrink, summon and horn times. Ships counts live ships, as destroyed Unity objects test
 * false.
 */
using System;
using System.Linq;
using EpicLoot;
using PortableShips;
using SyroNia.EpicShips;
using UnityEngine;
using Xunit;
using static EpicShips.Tests.Game;

namespace EpicShips.Tests;

public sealed class PackTests : GameTest
{
  static int Ships => Engine.Behaviours.OfType<Ship>().Count(s => s);

  [Fact]
  public void EnchantedShipKeepsItsMagicNameAndWispThroughPacking()
  {
    var item = Packed();
    Assert.True(EpicLoot.EpicLoot.Enchant(item, ItemRarity.Epic));
    var ship = ShipAddonAPI.Unpack(item, new Vector3());
    // Packing moves the ship name into the magic display name and the wisp upgrade into HasWisp;
    // unpacking gives back the same effect values and name.
    Zdo(ship).Set("PortableShips.ShipName", "Sea Wolf");
    Zdo(ship).Set("WispUpgraded", true);
    var packed = ShipAddonAPI.Pack(ship);
    Assert.False(ship);
    Assert.Equal("Sea Wolf", packed.GetMagicItem()!.DisplayName);
    Assert.Equal("1", packed.m_customData["SyroNia.EpicShips.HasWisp"]);
    var again = ShipAddonAPI.Unpack(packed, new Vector3());
    Assert.Equal(ShipMagicState.Decode(item.m_customData[ShipMagicState.Key]).Values(), EpicShipsPlugin.Values(Zdo(again)));
    Assert.Equal("Sea Wolf", Zdo(again).GetString("PortableShips.ShipName", ""));

    // Each broken copy must be refused: tampered shield health, no magic, no state, or a socket
    // naming an unknown shard prefab. Unpack throws, leaves the copy's custom data as it was and
    // spawns no ship.
    ItemDrop.ItemData Broken(Action<ItemDrop.ItemData> change) { var copy = packed.Clone(); change(copy); return copy; }
    var refused = new[]
    {
      Broken(i => i.m_customData[ShipMagicState.Key] = i.m_customData[ShipMagicState.Key].Replace("ShieldHealth\\\":0", "ShieldHealth\\\":1")),
      Broken(i => i.m_customData.Remove(MagicItem.Key)),
      Broken(i => i.m_customData.Remove(ShipMagicState.Key)),
      Broken(i => API.ApplyMagicItemJson(i, API.GetMagicItemJson(Magic(Packed(), ("GemRed", 10))).Replace("ShardRed", "ShardLost"))),
    };
    var ships = Ships;
    foreach (var broken in refused)
    {
      var data = broken.m_customData.ToDictionary(p => p.Key, p => p.Value);
      Assert.ThrowsAny<Exception>(() => ShipAddonAPI.Unpack(broken, new Vector3()));
      Assert.Equal(data, broken.m_customData);
      Assert.Equal(ships, Ships);
    }
  }

  [Fact]
  public void ShipHooksScaleHealthTimesAndHornBurst()
  {
    var ship = Launch(("Hull", 20), ("GemRed", 15), ("Cast", 20), ("GemCyan", 10), ("Horn", 20), ("GemPurple", 10), ("GemStormcaller", 10));
    // Hull 20 plus red gem 15 raise the base health of 500 by 35%: 500 × 1.35 = 675.
    Assert.Equal(675, Zdo(ship).GetFloat(ZDOVars.s_health, 0));
    Assert.Equal(7.2f, ShipAddonAPI.ShrinkSeconds(ship), 3);
    // Summon time is read straight from a packed item carrying the same cast effects.
    Assert.Equal(3.6f, ShipAddonAPI.SummonSeconds(Magic(Packed(), ("Cast", 20), ("GemCyan", 10))), 3);
    Assert.Equal(43.2f, ShipAddonAPI.HornCooldown(ship), 3);
    // The first blow starts a burst; a second one while it runs is refused.
    Assert.True(ShipAddonAPI.BlowHorn(ship));
    Assert.True(EpicShipsPlugin.State(Zdo(ship)).HornBurstUntil > DateTime.UtcNow.Ticks);
    Assert.False(ShipAddonAPI.BlowHorn(ship));

    // A ship without a horn effect but with a burst still pending can blow, and the blow clears
    // the burst to 0.
    var plain = Launch(("Hull", 20));
    var state = EpicShipsPlugin.State(Zdo(plain));
    state.HornBurstUntil = DateTime.UtcNow.AddSeconds(20).Ticks;
    Zdo(plain).Set(ShipMagicState.Key, state.Encode());
    Assert.True(ShipAddonAPI.BlowHorn(plain));
    Assert.Equal(0, EpicShipsPlugin.State(Zdo(plain)).HornBurstUntil);
  }
}
