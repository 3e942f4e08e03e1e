// The one HarmonyX member that Lib.Harmony lacks: removing the patches this instance made.
namespace HarmonyLib
{
public static class HarmonyX
{
  public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
}
