// The host's part: start the stand-in game, load EpicShips through the stand-in BepInEx loader.
using BepInEx.Bootstrap;
using EpicLoot;
using SyroNia.EpicShips;
using UnityEngine;

var game = new GameObject("_GameMain");
game.AddComponent<ZNet>(); game.AddComponent<ObjectDB>(); game.AddComponent<ZNetScene>(); game.AddComponent<EnvMan>();
Chainloader.Load<EpicShipsPlugin>();
System.Console.WriteLine($"Epic Loot now holds {MagicItemEffectDefinitions.AllDefinitions.Count} effects.");
