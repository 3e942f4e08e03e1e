/*
 * Loads the plug-in and checks what it registers with Epic Loot, PortableShips, ObjectDB and
 * Harmony, then unloads it and checks its listener and patches are gone. A last load while the
 * version lookup is patched must throw. Because the plug-in is unloaded here, LoadTestsLast orders
 * this collection after the others.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using EpicLoot;
using HarmonyLib;
using SyroNia.EpicShips;
using Xunit;

namespace EpicShips.Tests;

public sealed class LoadTests : GameTest
{
  /// <summary>
  /// Harmony prefix: setting __result and returning false skips GetPluginVersion and reports a
  /// different version.
  /// </summary>
  static bool OtherVersion(ref string __result) { __result = "0.14.12"; return false; }

  [Fact]
  public void LoadRegistersEverythingAndUnloadRemovesListenerAndPatches()
  {
    var plugin = Game.Start();
    // Hull rolls 10 to 17 at Common and 23 to 30 at Mythic; the requirement count is 46 as well.
    Assert.Equal(46, MagicItemEffectDefinitions.AllDefinitions.Keys.Count(k => k.StartsWith("FHEpicShips")));
    var hull = MagicItemEffectDefinitions.AllDefinitions["FHEpicShipsHull"];
    Assert.Equal(10, hull.ValuesPerRarity.Common!.MinValue); Assert.Equal(17, hull.ValuesPerRarity.Common.MaxValue, 3);
    Assert.Equal(23, hull.ValuesPerRarity.Mythic!.MinValue, 3); Assert.Equal(30, hull.ValuesPerRarity.Mythic.MaxValue, 3);
    Assert.Equal(46, API.EffectRequirements.Count);
    Assert.Single(API.SacrificeFilters); Assert.Single(API.MagicItemChangedListeners);
    Assert.Single(PortableShips.ShipAddonAPI.Addons, a => a.Id == EpicShipsPlugin.Id);
    Assert.IsType<VoyagerStatus>(ObjectDB.instance.GetStatusEffect("EpicShips_Voyager".GetStableHashCode()));
    Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(EpicShipsPlugin.Id));

    Chainloader.Unload(plugin);
    Assert.Empty(API.MagicItemChangedListeners);
    Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(EpicShipsPlugin.Id));

    // The version patch is removed in finally so later loads see the real version.
    var version = new Harmony("tests.version");
    version.Patch(AccessTools.Method(typeof(API), nameof(API.GetPluginVersion)), new HarmonyMethod(typeof(LoadTests), nameof(OtherVersion)));
    try { Assert.Throws<InvalidOperationException>(() => Chainloader.Load<EpicShipsPlugin>()); }
    finally { version.UnpatchSelf(); }
  }
}
