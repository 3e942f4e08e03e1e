using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using SyroNia.EpicShips;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("EpicShips.Tests.LoadTestsLast", "EpicShips.Tests")]

namespace EpicShips.Tests;

/// <summary>The stand-in game, started once with the plug-in loaded through the stand-in loader.</summary>
static class Game
{
  static EpicShipsPlugin? plugin;
  internal static EpicShipsPlugin Start()
  {
    if (plugin) return plugin!;
    var host = new GameObject("_GameMain");
    host.AddComponent<ZNet>(); host.AddComponent<ObjectDB>(); host.AddComponent<ZNetScene>(); host.AddComponent<EnvMan>();
    return plugin = Chainloader.Load<EpicShipsPlugin>();
  }
}

public abstract class GameTest
{
  protected GameTest() => Game.Start();
}

/// <summary>The load test unloads the plug-in, so it runs after every other test.</summary>
public sealed class LoadTestsLast : ITestCollectionOrderer
{
  public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) => collections.OrderBy(c => c.DisplayName.EndsWith(nameof(LoadTests)));
}
