/*
 * Exercises the bonuses a launched ship hands to the local player: timed Voyager grants,
 * regeneration, resistances, swim cost and fishing, plus the VoyagerLedger that stores the timed
 * grants. Most tests launch a ship through Game.Launch, put a fresh Player aboard with Board, then
 * advance the engine in one-second steps so the ship's per-second runtime notices the player.
 * Regen reads a multiplier through the player's SEMan, so an absent bonus shows as exactly 1.
 * Player.m_localPlayer is static, so each Board call replaces the local player the previous call
 * set.
 */
using System;
using System.Linq;
using SyroNia.EpicShips;
using UnityEngine;
using Xunit;
using static EpicShips.Tests.Game;

namespace EpicShips.Tests;

public sealed class CrewTests : GameTest
{
  /// <summary>
  /// Puts a new player at the ship's position, marks it as standing on that ship and makes it the
  /// local player, then steps one second so the bonuses are in place before the caller asserts.
  /// </summary>
  static Player Board(Ship ship)
  {
    var player = new GameObject("Player").AddComponent<Player>();
    player.transform.position = ship.transform.position;
    player.m_standingOnShip = ship;
    Player.m_localPlayer = player;
    Engine.Step(1);
    return player;
  }
  /// <summary>
  /// Zero or negative counts step nothing.
  /// </summary>
  static void Steps(int seconds) { for (int i = 0; i < seconds; i++) Engine.Step(1); }
  /// <summary>
  /// Starts from a neutral 1 and lets the status effects scale it, so 1.3 means +30%; any name
  /// other than Health or Stamina reads eitr regen.
  /// </summary>
  static float Regen(Player player, string stat)
  {
    float value = 1;
    var seman = player.GetSEMan();
    if (stat == "Health") seman.ModifyHealthRegen(ref value); else if (stat == "Stamina") seman.ModifyStaminaRegen(ref value); else seman.ModifyEitrRegen(ref value);
    return value;
  }

  [Fact]
  public void VoyagerIsGrantedAfterThirtySecondsKeptOnThePlayerAndErasedOnDeath()
  {
    // With a 30-point Voyager health grant, nothing is granted after about 21 seconds aboard (1
    // from Board plus 20), but the status is present after about 33.
    var player = Board(Launch(("VoyagerHealth", 30)));
    Steps(20);
    Assert.Empty(player.GetSEMan().m_statusEffects);
    Steps(12);
    var voyager = Assert.IsType<VoyagerStatus>(Assert.Single(player.GetSEMan().m_statusEffects));
    Assert.Equal(1.3f, Regen(player, "Health"), 3);
    Assert.Contains("Health regeneration +30%", voyager.GetTooltipString());

    // The ledger is kept in the player's custom data, so copying that entry to a new player
    // carries the grant with no ship nearby; one step lets the status effect come back.
    var next = new GameObject("Player").AddComponent<Player>();
    next.m_customData["SyroNia.EpicShips.Voyager"] = player.m_customData["SyroNia.EpicShips.Voyager"];
    Player.m_localPlayer = next;
    Steps(1);
    Assert.Equal(1.3f, Regen(next, "Health"), 3);
    // Zero health counts as death: two steps later both the stored ledger and the status effect
    // are gone.
    next.m_health = 0;
    Steps(2);
    Assert.False(next.m_customData.ContainsKey("SyroNia.EpicShips.Voyager"));
    Assert.Empty(next.GetSEMan().m_statusEffects);
  }

  [Fact]
  public void CrewRegeneratesSwimsAndResistsOnlyNearTheShip()
  {
    // Queen 20 and Eikthyr 10 show up as eitr ×1.2 and stamina ×1.1; the other gems act on
    // swimming and incoming elemental damage.
    var ship = Launch(("GemQueen", 20), ("GemEikthyr", 10), ("Swim", 10), ("GemDarkGreen", 10), ("GemDarkBlue", 10), ("GemYagluth", 10));
    var player = Board(ship);
    Assert.Equal((1.2f, 1.1f), (Regen(player, "Eitr"), Regen(player, "Stamina")));
    HitData Hit() => new() { m_damage = { m_poison = 10, m_frost = 10, m_fire = 10, m_lightning = 10 } };
    player.Damage(Hit());
    // Three of the 10-point elements arrive as 9 and one as 8.1, which is 10 × 0.9 × 0.9, so that
    // element is cut by two bonuses in turn.
    Assert.Equal(100 - 9 - 8.1f - 9 - 9, player.m_health, 3);
    // A creature hit the same way loses the full 40, so these resistances do not reach other
    // characters.
    var creature = new GameObject("Troll").AddComponent<Character>();
    creature.Damage(Hit());
    Assert.Equal(60, creature.m_health, 3);

    // Off the deck and 14 units away the regen bonuses are gone while the swim bonus (10 stamina
    // becomes 9) still holds; at 16 units it is gone too, so its reach ends between those
    // distances.
    player.m_standingOnShip = null;
    player.m_swimming = true;
    player.transform.position = ship.transform.position + new Vector3(0, 0, 14);
    Steps(1);
    Assert.Equal((1, 1), (Regen(player, "Eitr"), Regen(player, "Stamina")));
    float use = 10;
    player.GetSEMan().ModifySwimStaminaUsage(10, ref use);
    Assert.Equal(9, use, 3);
    player.transform.position = ship.transform.position + new Vector3(0, 0, 16);
    Steps(1);
    use = 10;
    player.GetSEMan().ModifySwimStaminaUsage(10, ref use);
    Assert.Equal(10, use);
  }

  [Fact]
  public void FishingAboardCostsLessAndSometimesBringsAnExtraFish()
  {
    // Grey 20 makes one FixedUpdate tick of pulling cost 80% of the usual stamina; Golden 10 adds
    // extra fish, checked as a band of 10 to 55 extras over 300 catches because the bonus is left
    // to chance.
    var ship = Launch(("GemGrey", 20), ("GemGolden", 10));
    var player = Board(ship);
    var lure = new GameObject("Float").AddComponent<FishingFloat>();
    lure.m_owner = player;
    lure.FixedUpdate();
    Assert.Equal(100 - lure.m_pullStaminaUse * Time.deltaTime * .8f, player.m_stamina, 3);

    var fish = new GameObject("Fish1").AddComponent<Fish>();
    var drop = fish.gameObject.AddComponent<ItemDrop>();
    drop.m_itemData.m_shared.m_name = "$item_fish1";
    drop.m_itemData.m_dropPrefab = new GameObject("Fish1");
    var inventory = player.GetInventory();
    inventory.m_slots = 1000;
    for (int i = 0; i < 300; i++) lure.Catch(fish, player);
    Assert.InRange(inventory.CountItems("$item_fish1") - 300, 10, 55);

    // Counts live drops other than the fish's own drop, since destroyed Unity objects test false.
    int Dropped() => Engine.Behaviours.OfType<ItemDrop>().Count(d => d && d != drop);
    var held = inventory.m_inventory.Count;
    // Each catch leaves exactly one free slot, so the caught fish fits and any extra fish must go
    // to the world, a stack of one placed one unit above the player.
    for (int i = 0; i < 300; i++) { inventory.m_slots = inventory.m_inventory.Count + 1; lure.Catch(fish, player); }
    Assert.Equal(held + 300, inventory.m_inventory.Count);
    Assert.InRange(Dropped(), 10, 55);
    Assert.All(Engine.Behaviours.OfType<ItemDrop>().Where(d => d && d != drop), d => Assert.Equal((1, player.transform.position.y + 1), (d.m_itemData.m_stack, d.transform.position.y)));

    // Once the player leaves the deck, a step clears the bonus and 100 catches bring exactly 100
    // fish.
    player.m_standingOnShip = null;
    Steps(1);
    var before = inventory.CountItems("$item_fish1");
    inventory.m_slots = 1000;
    for (int i = 0; i < 100; i++) lure.Catch(fish, player);
    Assert.Equal(before + 100, inventory.CountItems("$item_fish1"));
  }

  [Fact]
  public void VoyagerLedgerKeepsTheStrongestRenewsExpiresAndRefusesBadData()
  {
    // Grants last ten minutes from when they were given; the strongest live one is reported, and a
    // weaker later one shows once the stronger has expired at ten minutes.
    long now = DateTime.UtcNow.Ticks, minute = TimeSpan.FromMinutes(1).Ticks;
    var ledger = new VoyagerLedger();
    ledger.Grant("Health", 10, now);
    ledger.Grant("Health", 30, now);
    ledger.Grant("Health", 20, now + 5 * minute);
    Assert.Equal(30, ledger.Value("Health", now + 9 * minute));
    Assert.Equal(20, ledger.Value("Health", now + 11 * minute));
    // Granting the same strength again renews its expiry, here to twenty minutes, after which both
    // Value and Remaining are 0.
    ledger.Grant("Health", 20, now + 10 * minute);
    Assert.Equal(20, ledger.Value("Health", now + 19 * minute));
    Assert.Equal(0, ledger.Value("Health", now + 21 * minute));
    Assert.Equal(0, ledger.Remaining(now + 21 * minute));

    // Builds ledger JSON by hand: stat name, strength in hundredths, and expiry in ticks.
    string Ledger(string stat, int strength, long expiry) => $"{{\"Grants\":{{\"{stat}\":{{\"{strength}\":{expiry}}}}}}}";
    // 1250 hundredths decodes to 12.5; an unknown stat, strength 5001, an expiry eleven minutes
    // ahead and a 65537-character input each throw ArgumentException.
    Assert.Equal(12.5f, VoyagerLedger.Decode(Ledger("Eitr", 1250, now + minute), now).Value("Eitr", now));
    Assert.Throws<ArgumentException>(() => VoyagerLedger.Decode(Ledger("Mana", 1000, now + minute), now));
    Assert.Throws<ArgumentException>(() => VoyagerLedger.Decode(Ledger("Eitr", 5001, now + minute), now));
    Assert.Throws<ArgumentException>(() => VoyagerLedger.Decode(Ledger("Eitr", 1000, now + 11 * minute), now));
    Assert.Throws<ArgumentException>(() => VoyagerLedger.Decode(new string(' ', 65537), now));
  }
}
