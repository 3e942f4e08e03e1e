// The host's part: start the stand-in game, load EpicShips through the stand-in BepInEx loader, then unpack an
// enchanted and a plain Karve and compare them at sea.
using BepInEx.Bootstrap;
using EpicLoot;
using EpicLoot.ShardStones;
using Newtonsoft.Json;
using PortableShips;
using SyroNia.EpicShips;
using UnityEngine;
using static System.Console;

// Each of these sets its static instance in Awake, which AddComponent runs at once, so they must
// exist before the plug-in loads and before any ship spawns.
var game = new GameObject("_GameMain");
game.AddComponent<ZNet>(); game.AddComponent<ObjectDB>(); game.AddComponent<ZNetScene>(); game.AddComponent<EnvMan>();
Chainloader.Load<EpicShipsPlugin>();
WriteLine($"Epic Loot now holds {MagicItemEffectDefinitions.AllDefinitions.Count} effects.");

// Unpack maps this drop prefab name back to the Karve ship prefab.
ItemDrop.ItemData Karve() => new() { m_dropPrefab = new GameObject("PortableShips_PackedKarve") };
var enchanted = Karve();
var magic = new MagicItem { Rarity = ItemRarity.Mythic, SocketCount = 1 };
foreach (var (effect, value) in new[] { ("Sail", 12f), ("Row", 20f), ("Hull", 20f), ("Physical", 10f) })
  magic.Effects.Add(new MagicItemEffect { EffectType = "FHEpicShips" + effect, EffectValue = value });
API.ApplyMagicItemJson(enchanted, JsonConvert.SerializeObject(magic));
var shard = new ItemDrop.ItemData { m_dropPrefab = new GameObject("ShardYellow") };
shard.m_customData[Shard.Key] = JsonConvert.SerializeObject(new Shard { Type = ShardType.Yellow, Rarity = ItemRarity.Mythic });
ObjectDB.instance.m_items.Add(shard.m_dropPrefab);
string reason = "";
// Socketing needs a free socket. Here Sockets.Count is 0, which is below SocketCount 1.
if (!ShardSocketManager.Socket(enchanted, shard, ref reason)) WriteLine(reason);

var troll = new GameObject("Troll").AddComponent<Character>();
WriteLine("                 sail force  rowing speed  hull after a 100 blunt hit");
foreach (var (name, item) in new[] { ("enchanted Karve", enchanted), ("plain Karve", Karve()) })
{
  var ship = ShipAddonAPI.Unpack(item, new Vector3());
  // Three frames of 0.1 s run each new component's Start once, then its Update and coroutines.
  for (int frame = 0; frame < 3; frame++) Engine.Step(.1f);
  // With nothing changed by the plug-in, wind and heading are both (0,0,1), so the factor is 1 and
  // the force is 0.05 × 1 × 1 = 0.05.
  var sail = ship.GetSailForce(1).z;
  ship.m_speed = Ship.Speed.Slow;
  // Rowing at Slow from rest adds 0.5 × 1 s, so the speed is 0.5 forward when the stub's defaults
  // are left unchanged.
  ship.CustomFixedUpdate(1);
  var hit = new HitData { m_attacker = troll, m_damage = { m_blunt = 100 } };
  // The total damage is 100, so health unchanged by any add-on goes from 500 to 400.
  ship.GetComponent<WearNTear>().ApplyDamage(hit.GetTotalDamage(), hit);
  WriteLine($"{name,-16} {sail,10:0.000} {ship.GetComponent<Rigidbody>().linearVelocity.z,13:0.000} {ship.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, 0),27:0}");
}
