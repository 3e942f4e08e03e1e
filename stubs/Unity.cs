// Stand-in for the Unity engine (UnityEngine): a plain host with no rendering or physics engine. Objects,
// components and a frame step (Engine.Step) that advances Time, runs Start once, then Update, then coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
public class Object
{
  public string name = "";
  bool destroyed;
  public static implicit operator bool(Object o) => o != null && !o.destroyed;
  /// <summary>
  /// Destruction is immediate in this stub: the object tests false and its components get OnDestroy
  /// at once. Unity delays destruction until after the current Update loop.
  /// </summary>
  public static void Destroy(Object o)
  {
    if (!o) return;
    if (o is GameObject g) { foreach (var c in g.components.ToArray()) Destroy(c); foreach (var child in g.transform.children.ToArray()) Destroy(child.gameObject); }
    o.destroyed = true;
    if (o is Component component) { component.gameObject.components.Remove(component); component.Call("OnDestroy"); }
  }
}

public sealed class GameObject : Object
{
  internal readonly List<Component> components = new();
  public readonly Transform transform;
  public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
  public T AddComponent<T>() where T : Component, new()
  {
    var component = new T { gameObject = this };
    components.Add(component);
    if (component is MonoBehaviour behaviour) Engine.Behaviours.Add(behaviour);
    component.Call("Awake");
    return component;
  }
  public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
}

public class Component : Object
{
  public GameObject gameObject { get; internal set; }
  public Transform transform => gameObject.transform;
  public T GetComponent<T>() => gameObject.GetComponent<T>();
  public T GetComponentInParent<T>()
  {
    for (var t = transform; t; t = t.parent) if (t.GetComponent<T>() is T found) return found;
    return default;
  }
  /// <summary>
  /// includeInactive is ignored here, and this stub has no inactive objects.
  /// </summary>
  public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk<T>(transform).ToArray();
  static IEnumerable<T> Walk<T>(Transform t) => t.gameObject.components.OfType<T>().Concat(t.children.SelectMany(Walk<T>));
  internal void Call(string message, params object[] args)
  {
    for (var type = GetType(); type != null; type = type.BaseType)
      if (type.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) is MethodInfo method)
      { method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, args, null); return; }
  }
}

public class MonoBehaviour : Component
{
  internal bool started;
  internal readonly List<IEnumerator> coroutines = new();
  public void StartCoroutine(IEnumerator routine) { if (routine.MoveNext()) coroutines.Add(routine); }
}

/// <summary>Host: the engine's frame loop.</summary>
public static class Engine
{
  public static readonly List<MonoBehaviour> Behaviours = new();
  public static void Step(float seconds)
  {
    Time.deltaTime = seconds; Time.time += seconds; Time.unscaledTime += seconds;
    Behaviours.RemoveAll(b => !b);
    foreach (var b in Behaviours.ToArray()) if (b && !b.started) { b.started = true; b.Call("Start"); }
    foreach (var b in Behaviours.ToArray()) if (b) b.Call("Update");
    foreach (var b in Behaviours.ToArray()) foreach (var routine in b.coroutines.ToArray()) if (!b || !routine.MoveNext()) b.coroutines.Remove(routine);
  }
}

public class ScriptableObject : Object
{
  public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public sealed class Transform : Component
{
  public Vector3 position;
  /// <summary>
  /// forward is a plain field that nothing rotates, while in Unity it follows the transform's
  /// rotation.
  /// </summary>
  public Vector3 forward = new(0, 0, 1);
  internal readonly List<Transform> children = new();
  Transform parentTransform;
  public Transform parent
  {
    get => parentTransform;
    set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
  }
}

public struct Vector3
{
  public float x, y, z;
  public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
  public static Vector3 up => new(0, 1, 0);
  public float sqrMagnitude => x * x + y * y + z * z;
  public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
  public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
  public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
  public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a - b).sqrMagnitude);
}

/// <summary>
/// identity here is the all-zero quaternion, while Unity's identity is (0, 0, 0, 1).
/// </summary>
public struct Quaternion { public static Quaternion identity => new(); }

public struct Bounds
{
  public Vector3 center, extents;
  public Vector3 ClosestPoint(Vector3 point) => new(
    Math.Clamp(point.x, center.x - extents.x, center.x + extents.x),
    Math.Clamp(point.y, center.y - extents.y, center.y + extents.y),
    Math.Clamp(point.z, center.z - extents.z, center.z + extents.z));
}

/// <summary>
/// Nothing integrates these velocities into position in this stub, unlike Unity's physics.
/// </summary>
public sealed class Rigidbody : Component { public Vector3 linearVelocity, angularVelocity; }

/// <summary>A box around its object's position; extents are half its size.</summary>
public sealed class Collider : Component
{
  public Vector3 extents;
  public Bounds bounds => new() { center = transform.position, extents = extents };
}

public sealed class ParticleSystemForceField : Component { public float endRange; }

public sealed class Sprite : Object { }

public static class Time
{
  public static float time, unscaledTime, deltaTime;
}

public static class Random
{
  static readonly System.Random random = new();
  public static float value => random.NextSingle();
}
}
