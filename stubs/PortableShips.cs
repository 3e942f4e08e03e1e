// Stand-in for the PortableShips 0.12.6 mod: a small working replacement, not the mod. It keeps the add-ons that
// other mods register and asks them when a packed ship item is prepared.
using System;
using System.Collections.Generic;
using System.Linq;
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
}
}
