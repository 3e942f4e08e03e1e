/*
 * Checks how ship effects change sailing, rowing, drift and steering, how hull effects change
 * damage, and how mending and mist act while the ship is stopped. Each case launches a Karve far
 * from the others, drives it through the game's own Ship and WearNTear methods and reads health
 * from the ZDO, so Damage returns health left, not damage done. Wind, night and weather are set on
 * EnvMan and reset within the test.
 */
using PortableShips;
using SyroNia.EpicShips;
using UnityEngine;
using Xunit;
using static EpicShips.Tests.Game;

namespace EpicShips.Tests;

public sealed class SeaTests : GameTest
{
  static HitData Hit(Character attacker, float blunt, float fire = 0) => new() { m_attacker = attacker, m_damage = { m_blunt = blunt, m_fire = fire } };
  static float Health(Ship ship) => Zdo(ship).GetFloat(ZDOVars.s_health, 0);
  static float Damage(Ship ship, HitData hit) { ship.GetComponent<WearNTear>().ApplyDamage(hit.GetTotalDamage(), hit); return Health(ship); }

  [Fact]
  public void EnchantedShipSailsRowsDriftsAndSteersHarder()
  {
    // A launched Karve gets ShipRuntime while a spawned Raft does not.
    Assert.True(Launch().GetComponent<ShipRuntime>());
    Assert.False(ZNetScene.instance.SpawnShip("Raft", new Vector3(-5000, 0, 0)).GetComponent<ShipRuntime>());
    Ship plain = Launch(), sail = Launch(("Sail", 10)), tailwind = Launch(("Tailwind", 1)), keel = Launch(("Row", 20), ("Drift", 20), ("Steer", 20));
    // Sail 10 gives 1.1 times the plain sail force.
    Assert.Equal(plain.GetSailForce(1).z * 1.1f, sail.GetSailForce(1).z, 5);
    // In a headwind the plain ship has no forward force, while Tailwind sets the angle factor to 1
    // for full sail force.
    EnvMan.instance.m_windDir = new Vector3(0, 0, -1);
    Assert.Equal(0, plain.GetSailForce(1).z);
    Assert.Equal(1, tailwind.GetWindAngleFactor());
    Assert.Equal(tailwind.m_sailForceFactor, tailwind.GetSailForce(1).z, 5);
    EnvMan.instance.m_windDir = new Vector3(0, 0, 1);
    // With the wind from behind, this mix gives 1.35 times the plain force on a clear day and 1.25
    // at night; in a thunderstorm, after a hit from a character and a horn blow, it reaches 1.95
    // at night and 2 by day.
    var weather = Launch(("Sail", 15), ("GemWhite", 20), ("GemBlack", 10), ("GemLightBlue", 25), ("GemDarkRed", 25), ("GemStormcaller", 20));
    Assert.Equal(plain.GetSailForce(1).z * 1.35f, weather.GetSailForce(1).z, 5);
    EnvMan.instance.m_night = true;
    Assert.Equal(plain.GetSailForce(1).z * 1.25f, weather.GetSailForce(1).z, 5);
    EnvMan.instance.m_currentEnv.m_name = "ThunderStorm";
    Damage(weather, Hit(new GameObject("Pirate").AddComponent<Character>(), 10));
    ShipAddonAPI.BlowHorn(weather);
    Assert.Equal(plain.GetSailForce(1).z * 1.95f, weather.GetSailForce(1).z, 5);
    EnvMan.instance.m_night = false;
    Assert.Equal(plain.GetSailForce(1).z * 2, weather.GetSailForce(1).z, 5);
    EnvMan.instance.m_currentEnv.m_name = "Clear";

    // Both ships get the same slow speed, sideways velocity and controls, so any difference comes
    // from the effects.
    foreach (var ship in new[] { plain, keel })
    {
      ship.m_speed = Ship.Speed.Slow;
      ship.GetComponent<Rigidbody>().linearVelocity = new Vector3(1, 0, 0);
      ship.CustomFixedUpdate(1);
      ship.ApplyControlls(new Vector3(1, 0, 0));
    }
    Vector3 slow = plain.GetComponent<Rigidbody>().linearVelocity, fast = keel.GetComponent<Rigidbody>().linearVelocity;
    // Row 20 gives 20% more forward speed, Drift 20 makes the sideways loss 1/0.8 = 1.25 times as
    // large, and Steer 20 turns the rudder 20% further, while the prefab's force and damping
    // fields stay the same.
    Assert.Equal(slow.z * 1.2f, fast.z, 5);
    Assert.Equal(1 - (1 - slow.x) / .8f, fast.x, 5);
    Assert.Equal(plain.m_rudderValue * 1.2f, keel.m_rudderValue, 5);
    Assert.Equal((plain.m_backwardForce, plain.m_dampingSideway, plain.m_stearForce, plain.m_rudderSpeed), (keel.m_backwardForce, keel.m_dampingSideway, keel.m_stearForce, keel.m_rudderSpeed));
  }

  [Fact]
  public void HullDefenceReducesShieldsReflectsAndSurvives()
  {
    var creature = new GameObject("Troll").AddComponent<Character>();
    var player = new GameObject("Player").AddComponent<Player>();
    var immortal = Launch(("Immortal", 1));
    // Immortal takes no damage and survives Destroy; PlayerWard ignores a player's hit but not a
    // creature's.
    Assert.Equal(500, Damage(immortal, Hit(creature, 100)));
    immortal.GetComponent<WearNTear>().Destroy();
    Assert.True(immortal);
    var warded = Launch(("PlayerWard", 1));
    Assert.Equal(500, Damage(warded, Hit(player, 100)));
    Assert.Equal(400, Damage(warded, Hit(creature, 100)));
    // 60 blunt less 10% is 54 and 40 fire less 20% is 32, 86 in all.
    Assert.Equal(500 - 86, Damage(Launch(("Physical", 10), ("Fire", 20)), Hit(creature, 60, 40)), 3);
    var sea = Launch(("Impact", 20), ("GemFirewalker", 20));
    // A hit with no attacker loses 20%, 100 becoming 80, and Ashlands ocean fire likewise costs 80
    // rather than 100.
    Assert.Equal(420, Damage(sea, Hit(null, 100)), 3);
    Assert.Equal(340, Damage(sea, new HitData { m_hitType = HitData.HitType.AshlandsOcean, m_damage = { m_fire = 100 } }), 3);

    // With Fader 10, a 400 hit leaves 150 health and a further 100 hit leaves 50.
    var fader = Launch(("GemFader", 10));
    Assert.Equal(150, Damage(fader, Hit(creature, 400)));
    Assert.Equal(50, Damage(fader, Hit(creature, 100)));

    // Dark purple 20 sends 20% of a 50 hit back to the attacker: the creature drops from 100 to
    // 90.
    Damage(Launch(("GemDarkPurple", 20)), Hit(creature, 50));
    Assert.Equal(90, creature.m_health, 3);
  }

  [Fact]
  public void StoppedShipMendsAndMistWidensOnce()
  {
    // While stopped the ship mends 1.1 per second from 400; Mist 20 widens the wisp's demister
    // range from 6 to 7.2 once, and it stays 7.2 on the next step.
    var ship = Launch(("Mend", .2f), ("GemLightGreen", 1.2f), ("Mist", 20));
    var wisp = new GameObject("Wisp");
    wisp.transform.parent = ship.transform;
    var demister = wisp.AddComponent<Demister>();
    demister.m_forceField = wisp.AddComponent<ParticleSystemForceField>();
    demister.m_forceField.endRange = 6;
    Zdo(ship).Set(ZDOVars.s_health, 400f);
    Engine.Step(1);
    Assert.Equal(401.1f, Health(ship), 3);
    Engine.Step(1);
    Assert.Equal(402.2f, Health(ship), 3);
    Assert.Equal(7.2f, demister.m_forceField.endRange, 3);

    // Neither the moving second nor the still second with a pack transaction pending mends, so
    // health stays at 402.2.
    ship.GetComponent<Rigidbody>().linearVelocity = new Vector3(1, 0, 0);
    Engine.Step(1);
    ship.GetComponent<Rigidbody>().linearVelocity = new Vector3();
    Zdo(ship).Set("PortableShips.Transaction", "pack");
    Engine.Step(1);
    Assert.Equal(402.2f, Health(ship), 3);
  }
}
