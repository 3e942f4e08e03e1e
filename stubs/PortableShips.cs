// Stand-in for the PortableShips 0.12.6 mod: a small working replacement, not the mod. It keeps the add-ons that
// other mods register, packs ships into items and back, and asks the add-ons at each step and for its timings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace PortableShips
{
public static class ShipAddonAPI
{
  public sealed record Addon(string Id, Action<Ship,ItemData> Capture, Action<ItemData> Validate, Action<ZDO,ItemData> Restore, Action<Ship,ItemData> Verify,
    Func<ZDO,float,float> Health, Func<ZDO,float,float> ShrinkSeconds, Func<ItemData,float,float> SummonSeconds, Func<ZDO,float,float> HornCooldown, Action<ZDO> HornBlown);

  public static readonly List<Addon> Addons = new();
  /// <summary>The packed item prefab of each ship prefab.</summary>
  public static readonly Dictionary<string,string> PackedPrefabs = new()
  { ["Karve"] = "PortableShips_PackedKarve", ["VikingShip"] = "PortableShips_PackedLongship", ["VikingShip_Ashlands"] = "PortableShips_PackedDrakkar" };
  const string RequiredAddons = "PortableShips.RequiredAddons";
  /// <summary>What the ship keeps through packing, under the same key on the ship and on the item.</summary>
  static readonly string[] ShipKeys = { "PortableShips.ShipName", "PortableShips.WindHorn", "PortableShips.LongshipUpgrades" };
  const float ShrinkTime = 10, SummonTime = 5, HornCooldownTime = 60;

  public static void Register(string id, Action<Ship,ItemData> capture, Action<ItemData> validate, Action<ZDO,ItemData> restore, Action<Ship,ItemData> verify,
    Func<ZDO,float,float> health, Func<ZDO,float,float> shrinkSeconds, Func<ItemData,float,float> summonSeconds, Func<ZDO,float,float> hornCooldown, Action<ZDO> hornBlown)
    => Addons.Add(new Addon(id, capture, validate, restore, verify, health, shrinkSeconds, summonSeconds, hornCooldown, hornBlown));

  static List<string> Required(ItemData item) => item.m_customData.TryGetValue(RequiredAddons, out var ids) ? ids.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList() : new();

  public static void Require(ItemData item, string id)
  {
    var ids = Required(item);
    if (!ids.Contains(id)) item.m_customData[RequiredAddons] = string.Join(";", ids.Append(id));
  }

  /// <summary>Every add-on the item requires validates it; throws when one is missing or refuses.</summary>
  static void ValidateRequired(ItemData item)
  {
    foreach (var id in Required(item)) (Addons.Find(a => a.Id == id) ?? throw new InvalidOperationException("Missing ship add-on: " + id)).Validate(item);
  }

  /// <summary>Makes a packed ship item whose required add-ons accept it "ready"; false for anything else.</summary>
  public static bool PreparePackedItem(ItemData item)
  {
    if (!item.m_dropPrefab || !PackedPrefabs.ContainsValue(item.m_dropPrefab.name)) return false;
    try { ValidateRequired(item); }
    catch (Exception) { return false; }
    item.m_customData["PortableShips.State"] = "ready";
    return true;
  }

  /// <summary>Host: packs a ship into its item. A capture that throws leaves the ship unpacked and makes no item.</summary>
  public static ItemData Pack(Ship ship)
  {
    var zdo = Zdo(ship);
    var item = new ItemData { m_dropPrefab = new GameObject(PackedPrefabs.First(p => p.Key.GetStableHashCode() == zdo.GetPrefab()).Value) };
    foreach (var key in ShipKeys) if (zdo.GetString(key, "") is { Length: > 0 } value) item.m_customData[key] = value;
    foreach (var addon in Addons) addon.Capture(ship, item);
    item.m_customData["PortableShips.State"] = "ready";
    UnityEngine.Object.Destroy(ship.gameObject);
    return item;
  }

  /// <summary>Host: unpacks a ship from its item. A throw anywhere removes the new ship and keeps the item.</summary>
  public static Ship Unpack(ItemData item, Vector3 position)
  {
    ValidateRequired(item);
    var ship = ZNetScene.instance.SpawnShip(PackedPrefabs.First(p => p.Value == item.m_dropPrefab.name).Key, position);
    var zdo = Zdo(ship);
    try
    {
      foreach (var key in ShipKeys) if (item.m_customData.TryGetValue(key, out var value)) zdo.Set(key, value);
      foreach (var addon in Addons) addon.Restore(zdo, item);
      zdo.Set(ZDOVars.s_health, Addons.Aggregate(ship.GetComponent<WearNTear>().m_health, (health, addon) => addon.Health(zdo, health)));
      foreach (var addon in Addons) addon.Verify(ship, item);
      return ship;
    }
    catch { UnityEngine.Object.Destroy(ship.gameObject); throw; }
  }

  public static float ShrinkSeconds(Ship ship) => Addons.Aggregate(ShrinkTime, (seconds, addon) => addon.ShrinkSeconds(Zdo(ship), seconds));
  public static float SummonSeconds(ItemData item) => Addons.Aggregate(SummonTime, (seconds, addon) => addon.SummonSeconds(item, seconds));
  public static float HornCooldown(Ship ship) => Addons.Aggregate(HornCooldownTime, (seconds, addon) => addon.HornCooldown(Zdo(ship), seconds));

  /// <summary>Host: blows the ship's wind horn once its cooldown has passed.</summary>
  public static bool BlowHorn(Ship ship)
  {
    var zdo = Zdo(ship);
    if (Time.time < zdo.GetFloat("PortableShips.HornReady", 0)) return false;
    zdo.Set("PortableShips.HornReady", Time.time + HornCooldown(ship));
    foreach (var addon in Addons) addon.HornBlown(zdo);
    return true;
  }

  static ZDO Zdo(Ship ship) => ship.GetComponent<ZNetView>().GetZDO();
}
}
