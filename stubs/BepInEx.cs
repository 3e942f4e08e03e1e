// Stand-in for the BepInEx plug-in loader (host: plain stand-in). Chainloader is the host's loader: it starts a
// plug-in on a GameObject, so its Awake runs, and unloads it, so its OnDestroy runs.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
  public readonly string GUID, Name;
  public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
  public BepInDependency(string guid, string version) { }
}

public sealed class ManualLogSource
{
  readonly string source;
  public ManualLogSource(string source) => this.source = source;
  void Log(string level, object data) => Console.WriteLine($"[{level}:{source}] {data}");
  public void LogInfo(object data) => Log("Info", data);
  public void LogWarning(object data) => Log("Warning", data);
  public void LogError(object data) => Log("Error", data);
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
  protected ManualLogSource Logger { get; }
  protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()!.Name);
}
}

namespace BepInEx.Bootstrap
{
public static class Chainloader
{
  public static T Load<T>() where T : BaseUnityPlugin, new() => new GameObject(typeof(T).GetCustomAttribute<BepInPlugin>()!.GUID).AddComponent<T>();
  public static void Unload(BaseUnityPlugin plugin) => UnityEngine.Object.Destroy(plugin.gameObject);
}
}
