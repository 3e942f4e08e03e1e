/*
 * Adds effect-driven behaviour to Karve, VikingShip and VikingShip_Ashlands. A Ship.Start postfix
 * attaches ShipRuntime to those prefabs, and the component registers itself in All. Once per
 * second it scales demister ranges, and on the owning client it mends a ship that is idle and
 * undamaged. Propulsion combines the sail-related values into a multiplier that the GetSailForce
 * postfix applies. The other patches scale Ship fields before CustomFixedUpdate and ApplyControlls
 * run and restore the saved originals in Finalizers, so the changes never build up from frame to
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SyroNia.EpicShips
{
internal sealed class ShipRuntime : MonoBehaviour
{
  /// <summary>
  /// Instances are added in Awake and removed in OnDestroy.
  /// </summary>
  internal static readonly HashSet<ShipRuntime> All = new();
  internal Ship Ship;
  internal ZNetView View;
  internal WearNTear Wear;
  private float tick;
  /// <summary>
  /// Records each demister's first-seen endRange, so rescaling every second works from the base
  /// value and does not compound.
  /// </summary>
  private readonly Dictionary<Demister,float> mistBase = new();

  /// <summary>
  /// Rebuilt from the ZDO on each access, so callers keep a local copy within a single pass.
  /// </summary>
  internal Dictionary<string,float> Values => EpicShipsPlugin.Values(View.GetZDO());
  internal bool Active => View && View.IsValid() && EpicShipsPlugin.Valid(View.GetZDO());
  private void Awake() { Ship = GetComponent<Ship>(); View = GetComponent<ZNetView>(); Wear = GetComponent<WearNTear>(); All.Add(this); }
  private void OnDestroy() { All.Remove(this); }

  private void Update()
  {
    if (!Active || Time.time < tick) return; tick = Time.time + 1f;
    try {
      var values = Values;
      var mist = values.Get("Mist");
      foreach (var demister in GetComponentsInChildren<Demister>(true)) {
        if (!demister.m_forceField) continue;
        if (!mistBase.TryGetValue(demister, out var baseRange)) {
          baseRange = demister.m_forceField.endRange;
          mistBase[demister] = baseRange;
        }
        // For example, a base range of 10 with Mist 50 becomes 15.
        demister.m_forceField.endRange = baseRange * (1f + mist / 100f);
      }

      // Only the owner mends, and not while either PortableShips key on the ZDO is non-empty.
      if (!View.IsOwner() || !string.IsNullOrEmpty(View.GetZDO().GetString("PortableShips.Transaction", "")) ||
        !string.IsNullOrEmpty(View.GetZDO().GetString("PortableShips.ShrinkLease", ""))) return;
      var state = EpicShipsPlugin.State(View.GetZDO());
      // Mending waits 30 seconds after the last damage, until the speed setting is Stop and until
      // velocity drops to 0.5 or below (squared 0.25).
      if (DateTime.UtcNow.Ticks - state.LastDamage < TimeSpan.FromSeconds(30).Ticks || Ship.GetSpeedSetting() != Ship.Speed.Stop ||
        GetComponent<Rigidbody>().linearVelocity.sqrMagnitude > .25f) return;
      // For example, m_health 1000, Mend 2 and GemLightGreen 60 give 1000 × (0.02 + 0.01) = 30
      // health per one-second tick.
      var heal = Wear.m_health * (values.Get("Mend")/100f + values.Get("GemLightGreen")/6000f);
      var current = View.GetZDO().GetFloat(ZDOVars.s_health, Wear.m_health);
      // A ship at zero health is not revived, and the result is clamped at maximum health.
      if (heal > 0 && current > 0 && current < Wear.m_health) {
        var next = Math.Min(Wear.m_health, current + heal);
        View.GetZDO().Set(ZDOVars.s_health, next);
        View.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", next);
      }
    } catch (Exception exception) { EpicShipsPlugin.Instance.LoggerMessage("Ship effect update: " + exception.Message); }
  }

  internal static ShipRuntime From(Component component) => component.GetComponentInParent<ShipRuntime>();
  internal static ShipRuntime Aboard(Player player)
  {
    if (player.IsSwimming()) return null;
    var attachment = player.GetAttachPoint();
    // An attach point, such as a seat, takes precedence. Otherwise the ship is found only when the
    // player is standing on the ground.
    var ship = attachment ? attachment.GetComponentInParent<Ship>() : player.IsOnGround() ? player.GetStandingOnShip() : null;
    return ship ? ship.GetComponent<ShipRuntime>() : null;
  }

  internal float Propulsion()
  {
    var values = Values; var state = EpicShipsPlugin.State(View.GetZDO()); var now = DateTime.UtcNow.Ticks;
    // The terms passed to Catalog.SumCap with 100 are Sail, the night or day gem, the storm gem
    // when the environment name contains "storm" in any case, the battle gem while BattleUntil is
    // in the future and the horn gem while HornBurstUntil is in the future.
    var raw = Catalog.SumCap(100,
      values.Get("Sail"), EnvMan.IsNight() ? values.Get("GemBlack") : values.Get("GemWhite"),
      EnvMan.instance && EnvMan.instance.GetCurrentEnvironment().m_name.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0 ?
      values.Get("GemLightBlue") : 0f,
      state.BattleUntil > now ? values.Get("GemDarkRed") : 0f,
      state.HornBurstUntil > now ? values.Get("GemStormcaller") : 0f
    );
    // For example, raw 40 gives a 1.4× force multiplier.
    return 1f + raw / 100f;
  }
}

[HarmonyPatch(typeof(Ship), nameof(Ship.Start))]
internal static class RegisterRuntime
{
  private static void Postfix(Ship __instance)
  {
    var view = __instance.GetComponent<ZNetView>();
    if (!view || !view.IsValid()) return;
    var hash = view.GetZDO().GetPrefab();
    // Matches the ZDO prefab hash against the stable hashes of these names and skips ships that
    // already have the component.
    if (new[] { "Karve", "VikingShip", "VikingShip_Ashlands" }.Any(n => n.GetStableHashCode() == hash) && !__instance.GetComponent<ShipRuntime>())
      __instance.gameObject.AddComponent<ShipRuntime>();
  }
}

[HarmonyPatch(typeof(Ship), nameof(Ship.GetSailForce))]
internal static class SailPropulsion
{
  private static void Postfix(Ship __instance, float sailSize, ref Vector3 __result)
  {
    var runtime = __instance.GetComponent<ShipRuntime>();
    if (!runtime || !runtime.Active) return;
    var values = runtime.Values;
    // Tailwind replaces the force with full forward thrust whatever the wind. Otherwise GemModer
    // adds forward thrust in proportion to 1 − the wind angle factor. For example, a factor of 0.4
    // with GemModer 50 adds 0.3.
    if (values.Get("Tailwind") > 0) __result = __instance.transform.forward * __instance.m_sailForceFactor * sailSize;
    else if (values.Get("GemModer") > 0) {
      var sideFraction = (1f - __instance.GetWindAngleFactor()) * values.Get("GemModer") / 100f;
      __result += __instance.transform.forward * __instance.m_sailForceFactor * sailSize * sideFraction;
    }
    // The propulsion multiplier applies in every branch, including when neither gem is present.
    __result *= runtime.Propulsion();
  }
}

[HarmonyPatch(typeof(Ship), nameof(Ship.GetWindAngleFactor))]
internal static class TailwindIndicator
{
  private static void Postfix(Ship __instance, ref float __result)
  {
    var runtime = __instance.GetComponent<ShipRuntime>();
    if (runtime && runtime.Active && runtime.Values.Get("Tailwind") > 0) __result = 1f;
  }
}

[HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
internal static class RowAndDrift
{
  private static void Prefix(Ship __instance, out float[] __state)
  {
    __state = null;
    var runtime = __instance.GetComponent<ShipRuntime>();
    if (!runtime || !runtime.Active) return;
    // The original values are saved so the Finalizer can restore them even if CustomFixedUpdate
    // throws. A null __state tells the Finalizer to leave the fields untouched.
    __state = new[] { __instance.m_backwardForce, __instance.m_dampingSideway, __instance.m_stearForce };
    var values = runtime.Values;
    __instance.m_backwardForce *= 1f + Catalog.SumCap(75,values.Get("Row"),values.Get("GemYellow"))/100f;
    __instance.m_dampingSideway /= Catalog.Reduce(values.Get("Drift"),values.Get("GemGreen"));
    __instance.m_stearForce *= 1f + Catalog.SumCap(75,values.Get("Steer"),values.Get("GemPink"))/100f;
  }

  private static void Finalizer(Ship __instance, float[] __state)
  {
    if (__state == null) return;
    __instance.m_backwardForce = __state[0];
    __instance.m_dampingSideway = __state[1];
    __instance.m_stearForce = __state[2];
  }
}

[HarmonyPatch(typeof(Ship), nameof(Ship.ApplyControlls))]
internal static class Steering
{
  private static void Prefix(Ship __instance, out float __state)
  {
    __state = __instance.m_rudderSpeed;
    var runtime = __instance.GetComponent<ShipRuntime>();
    if (runtime && runtime.Active) {
      var values = runtime.Values;
      __instance.m_rudderSpeed *= 1f + Catalog.SumCap(75,values.Get("Steer"),values.Get("GemPink"))/100f;
    }
  }
  /// <summary>
  /// Restores the saved rudder speed unconditionally, because the Prefix always captures it.
  /// </summary>
  private static void Finalizer(Ship __instance, float __state) { __instance.m_rudderSpeed = __state; }
}
}
