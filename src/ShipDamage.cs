/*
 * Adjusts damage to enchanted ships and blocks their destruction. The ApplyDamage prefix acts only
 * on the owning client of an active ship. It either cancels the hit outright or scales the damage
 * and lets a timed shield absorb part of it. It saves the shield and timer state to the ship's ZDO
 * and passes any reflected damage to the postfix through __state. The postfix strikes the attacker
 * only when the original ApplyDamage reported success. A separate Destroy prefix keeps Immortal
 * ships from being removed.
 */
using System;
using HarmonyLib;

namespace SyroNia.EpicShips
{
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
internal static class ShipDamage
{
  /// <summary>
  /// Returning false skips the original ApplyDamage, and __result = false reports the hit as not
  /// applied.
  /// </summary>
  private static bool Prefix(WearNTear __instance, ref float damage, HitData hitData, ref bool __result,
    out Reflection __state)
  {
    __state = null;
    var runtime = __instance.GetComponent<ShipRuntime>();
    // Non-owners, inactive ships and hits of zero or less fall through to the original code
    // unchanged.
    if (!runtime || !runtime.Active || !runtime.View.IsOwner() || damage <= 0f) return true;
    var values = runtime.Values;
    if (values.Get("Immortal") > 0) {
      __result = false;
      return false;
    }
    var attacker = hitData?.GetAttacker();
    if (attacker && attacker.IsPlayer() && values.Get("PlayerWard") > 0) {
      __result = false;
      return false;
    }
    var state = EpicShipsPlugin.State(runtime.View.GetZDO());
    var now = DateTime.UtcNow.Ticks;
    // A missing attacker counts as not a pirate, so the Bonemass, battle and reflection effects
    // need a living, untamed non-player attacker.
    var pirate = attacker && !attacker.IsPlayer() && !attacker.IsTamed();
    if (hitData != null) {
      if (hitData.m_hitType == HitData.HitType.AshlandsOcean) damage *= Catalog.Reduce(values.Get("GemFirewalker"));
      else {
        var total = hitData.GetTotalDamage();
        if (total > 0f) {
          var physical = hitData.GetTotalPhysicalDamage();
          var fire = hitData.m_damage.m_fire;
          var physicalFactor = Catalog.Reduce(values.Get("Physical"), pirate ? values.Get("GemBonemass") : 0f);
          if (!attacker) physicalFactor *= Catalog.Reduce(values.Get("Impact"), values.Get("GemElder"));
          var fireFactor = Catalog.Reduce(values.Get("Fire"), values.Get("GemOrange"));
          // Other damage types (total − physical − fire) pass through unscaled. For example, total
          // 100, physical 60, fire 20, physicalFactor 0.5 and fireFactor 1 give (30+20+20)/100 =
          // 0.7. The 0.25 floor keeps any mix of reductions from removing more than three quarters
          // of a hit.
          damage *= Math.Max(.25f, (physical * physicalFactor + fire * fireFactor + Math.Max(0f, total - physical - fire)) / total);
        }
      }
    }
    var health = runtime.View.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health);
    if (health <= 0f) return true;
    // The shield arms only when the hit would bring health under a quarter of maximum, the
    // cooldown has passed and no shield is left. For example, m_health 1000 and GemFader 20 give a
    // 200-point shield, available again 15 minutes later.
    if (values.Get("GemFader") > 0 && health - damage < __instance.m_health * .25f && state.FaderReady <= now && state.ShieldHealth <= 0f) {
      state.ShieldHealth = __instance.m_health * values.Get("GemFader") / 100f;
      state.FaderReady = DateTime.UtcNow.AddMinutes(15).Ticks;
    }
    var absorbed = Math.Min(state.ShieldHealth, damage);
    state.ShieldHealth -= absorbed;
    damage -= absorbed;
    state.LastDamage = now;
    if (pirate && damage > 0f) state.BattleUntil = DateTime.UtcNow.AddSeconds(10).Ticks;
    // LastDamage is saved on every hit that gets this far, and ShipRuntime stops mending for 30
    // seconds after it.
    runtime.View.GetZDO().Set(ShipMagicState.Key, state.Encode());
    if (pirate && values.Get("GemDarkPurple") > 0)
      __state = new Reflection{Attacker = attacker, Damage = Math.Min(health, damage) * values.Get("GemDarkPurple") / 100f};
    return true;
  }

  private static void Postfix(bool __result, Reflection __state)
  {
    if (!__result || __state == null || !__state.Attacker || __state.Damage <= 0f) return;
    var hit = new HitData();
    hit.m_damage.m_blunt = __state.Damage;
    hit.m_point = __state.Attacker.GetCenterPoint();
    __state.Attacker.Damage(hit);
  }

  private sealed class Reflection
  {
    internal Character Attacker;
    internal float Damage;
  }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
internal static class IndestructibleShip
{
  private static bool Prefix(WearNTear __instance)
  {
    var runtime = __instance.GetComponent<ShipRuntime>();
    // Returns false, which skips Destroy, only for an active ship whose Immortal value is above
    // zero.
    return !runtime || !runtime.Active || runtime.Values.Get("Immortal") <= 0;
  }
}
}
