// Stand-in for the Jotunn modding library (not served here): registering a status effect makes ObjectDB know it,
// and the network compatibility attribute.
using System;

namespace Jotunn.Entities
{
public class CustomStatusEffect
{
  public readonly StatusEffect StatusEffect;
  public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect;
}
}

namespace Jotunn.Managers
{
public class ItemManager
{
  public static ItemManager Instance { get; } = new();
  public bool AddStatusEffect(Entities.CustomStatusEffect customStatusEffect)
  {
    ObjectDB.instance.m_StatusEffects.Add(customStatusEffect.StatusEffect);
    return true;
  }
}
}

namespace Jotunn.Utils
{
public enum CompatibilityLevel { EverybodyMustHaveMod }
public enum VersionStrictness { Patch }

[AttributeUsage(AttributeTargets.Class)]
public sealed class NetworkCompatibility : Attribute
{
  public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness versionStrictness) { }
}
}
