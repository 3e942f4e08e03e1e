// Stand-in for the game Valheim (its own classes, global namespace): a plain host, not the game. It holds only
// what the plug-in calls and what the host does around it: network objects, ships, hulls, characters, status
// effects and fishing, each doing its plain part.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
  public static int GetStableHashCode(this string text)
  {
    unchecked { int hash = 5381; foreach (var c in text) hash = hash * 33 ^ c; return hash; }
  }
}

public class ItemDrop : MonoBehaviour
{
  public ItemData m_itemData = new();
  public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
  {
    // The drop is a new bare object holding only ItemDrop, not an instance of the item's prefab as
    // in the game.
    var drop = new GameObject(item.m_dropPrefab.name).AddComponent<ItemDrop>();
    drop.m_itemData = item.Clone();
    drop.m_itemData.m_stack = amount;
    drop.transform.position = position;
    return drop;
  }
  public class ItemData
  {
    public Dictionary<string,string> m_customData = new();
    public GameObject m_dropPrefab;
    public SharedData m_shared = new();
    public int m_stack = 1;
    public ItemData Clone() { var copy = (ItemData)MemberwiseClone(); copy.m_customData = new(m_customData); return copy; }
  }
  public class SharedData { public string m_name = ""; public int m_maxStackSize = 1; }
}

public sealed class ZDO
{
  /// <summary>
  /// Values are kept under the key as given, so a string key and its hashed int never meet, while
  /// the game hashes string keys. Reading a value as another type throws here instead of giving the
  /// fallback.
  /// </summary>
  readonly Dictionary<object,object> data = new();
  readonly int prefab;
  public long m_owner;
  public ZDO(int prefab, long owner) { this.prefab = prefab; m_owner = owner; }
  T Get<T>(object key, T fallback) => data.TryGetValue(key, out var value) ? (T)value : fallback;
  public string GetString(string key, string fallback) => Get(key, fallback);
  public bool GetBool(string key, bool fallback) => Get(key, fallback);
  public float GetFloat(object key, float fallback) => Get(key, fallback);
  public void Set(object key, object value) => data[key] = value;
  public int GetPrefab() => prefab;
}

public static class ZDOVars { public static readonly int s_health = "health".GetStableHashCode(); }

public sealed class ZNetView : MonoBehaviour
{
  public const long Everybody = 0;
  public ZDO m_zdo;
  public ZDO GetZDO() => m_zdo;
  public bool IsValid() => m_zdo != null;
  public bool IsOwner() => m_zdo.m_owner == ZNet.instance.m_uid;
  /// <summary>Delivers the call to the method of that name on this object's components, as a one-peer network would.</summary>
  public void InvokeRPC(long target, string method, params object[] parameters)
  {
    // The target is ignored, and every component with a method of that name is called at once with
    // the local uid as sender. The game delivers only to methods registered on the view.
    foreach (var component in gameObject.components.ToArray()) component.Call(method, new object[] { ZNet.instance.m_uid }.Concat(parameters).ToArray());
  }
}

public sealed class ZNet : MonoBehaviour
{
  public static ZNet instance;
  public long m_uid = 1;
  void Awake() => instance = this;
}

public sealed class ZNetScene : MonoBehaviour
{
  public static ZNetScene instance;
  public readonly List<GameObject> m_prefabs = new();
  void Awake() => instance = this;
  public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
  /// <summary>Host: creates a ship of that prefab: its network object, hull, body, float collider and ship.</summary>
  public Ship SpawnShip(string prefab, Vector3 position)
  {
    var ship = new GameObject(prefab);
    ship.transform.position = position;
    ship.AddComponent<ZNetView>().m_zdo = new ZDO(prefab.GetStableHashCode(), ZNet.instance.m_uid);
    ship.AddComponent<WearNTear>().m_health = prefab == "Karve" ? 500 : prefab == "VikingShip" ? 1000 : 3000;
    ship.AddComponent<Rigidbody>();
    var hull = ship.AddComponent<Collider>();
    hull.extents = new Vector3(2, 1, 5);
    var component = ship.AddComponent<Ship>();
    component.m_floatCollider = hull;
    return component;
  }
}

public sealed class ObjectDB : MonoBehaviour
{
  public static ObjectDB instance;
  public readonly List<GameObject> m_items = new();
  public readonly List<StatusEffect> m_StatusEffects = new();
  void Awake() => instance = this;
  public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
  public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s.name.GetStableHashCode() == nameHash);
}

public sealed class EnvMan : MonoBehaviour
{
  public static EnvMan instance;
  public Vector3 m_windDir = new(0, 0, 1);
  public bool m_night;
  public EnvSetup m_currentEnv = new();
  void Awake() => instance = this;
  public static bool IsNight() => instance.m_night;
  public EnvSetup GetCurrentEnvironment() => m_currentEnv;
}

public sealed class EnvSetup { public string m_name = "Clear"; }

public class Ship : MonoBehaviour
{
  public enum Speed { Stop, Back, Slow, Half, Full }
  public float m_sailForceFactor = .05f, m_backwardForce = .5f, m_dampingSideway = .3f, m_stearForce = .5f, m_rudderSpeed = .5f;
  public Collider m_floatCollider;
  public Speed m_speed;
  public float m_rudderValue;
  public void Start() { }
  public Speed GetSpeedSetting() => m_speed;
  /// <summary>1 with the wind straight behind, 0 straight ahead.</summary>
  public float GetWindAngleFactor()
  {
    Vector3 wind = EnvMan.instance.m_windDir, heading = transform.forward;
    return (1 + wind.x * heading.x + wind.y * heading.y + wind.z * heading.z) / 2;
  }
  public Vector3 GetSailForce(float sailSize) => transform.forward * (m_sailForceFactor * sailSize * GetWindAngleFactor());
  public void ApplyControlls(Vector3 dir) => m_rudderValue = System.Math.Clamp(m_rudderValue + dir.x * m_rudderSpeed * Time.deltaTime, -1, 1);
  /// <summary>Rows (Back, Slow) or sails (Half, Full), damps the sideways motion and turns by the rudder.</summary>
  public void CustomFixedUpdate(float fixedDeltaTime)
  {
    var body = GetComponent<Rigidbody>(); var heading = transform.forward; var velocity = body.linearVelocity;
    if (m_speed == Speed.Back || m_speed == Speed.Slow) velocity += heading * ((m_speed == Speed.Back ? -1 : 1) * m_backwardForce * fixedDeltaTime);
    else if (m_speed != Speed.Stop) velocity += GetSailForce(m_speed == Speed.Full ? 1 : .5f) * fixedDeltaTime;
    var along = heading * (velocity.x * heading.x + velocity.y * heading.y + velocity.z * heading.z);
    body.linearVelocity = along + (velocity - along) * System.Math.Max(0, 1 - m_dampingSideway * fixedDeltaTime);
    body.angularVelocity += Vector3.up * (m_rudderValue * m_stearForce * fixedDeltaTime);
  }
}

public class WearNTear : MonoBehaviour
{
  public float m_health = 100;
  public bool ApplyDamage(float damage, HitData hitData)
  {
    var zdo = GetComponent<ZNetView>().GetZDO();
    var health = zdo.GetFloat(ZDOVars.s_health, m_health) - damage;
    zdo.Set(ZDOVars.s_health, health);
    if (health <= 0) Destroy();
    return true;
  }
  public void Destroy() => Object.Destroy(gameObject);
}

public class HitData
{
  public enum HitType { Undefined, AshlandsOcean }
  public struct DamageTypes { public float m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison; }
  public DamageTypes m_damage;
  public HitType m_hitType;
  public Vector3 m_point;
  public Character m_attacker;
  public Character GetAttacker() => m_attacker;
  public float GetTotalPhysicalDamage() => m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce;
  public float GetTotalDamage() => GetTotalPhysicalDamage() + m_damage.m_fire + m_damage.m_frost + m_damage.m_lightning + m_damage.m_poison;
}

public class Character : MonoBehaviour
{
  public float m_health = 100;
  public bool m_tamed, m_swimming, m_onGround = true;
  readonly SEMan m_seman = new();
  public bool IsPlayer() => this is Player;
  public bool IsTamed() => m_tamed;
  public bool IsDead() => m_health <= 0;
  public bool IsSwimming() => m_swimming;
  public bool IsOnGround() => m_onGround;
  public Vector3 GetCenterPoint() => transform.position + Vector3.up;
  public SEMan GetSEMan() => m_seman;
  public void Damage(HitData hit) => RPC_Damage(ZNet.instance.m_uid, hit);
  /// <summary>
  /// The whole damage is subtracted as given, with no resistances, unlike the game.
  /// </summary>
  public void RPC_Damage(long sender, HitData hit) => m_health -= hit.GetTotalDamage();
  void Update() => m_seman.Update(Time.deltaTime);
}

public class Humanoid : Character
{
  readonly Inventory m_inventory = new();
  public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
  public static Player m_localPlayer;
  public Dictionary<string,string> m_customData = new();
  public Transform m_attachPoint;
  public Ship m_standingOnShip;
  public float m_stamina = 100;
  public Transform GetAttachPoint() => m_attachPoint;
  public Ship GetStandingOnShip() => m_standingOnShip;
  public void UseStamina(float v) => m_stamina -= v;
}

/// <summary>Each item takes one of m_slots slots.</summary>
public class Inventory
{
  public readonly List<ItemDrop.ItemData> m_inventory = new();
  public int m_slots = 32;
  public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
  /// <summary>
  /// Only the slot count is checked, and items never merge into an existing stack, unlike the
  /// game's grid inventory.
  /// </summary>
  public bool CanAddItem(ItemDrop.ItemData item) => m_inventory.Count < m_slots;
  public bool AddItem(ItemDrop.ItemData item) { if (!CanAddItem(item)) return false; m_inventory.Add(item); return true; }
}

public class SEMan
{
  public readonly List<StatusEffect> m_statusEffects = new();
  public StatusEffect AddStatusEffect(int nameHash, bool resetTime)
  {
    var effect = m_statusEffects.Find(s => s.name.GetStableHashCode() == nameHash);
    if (effect == null && ObjectDB.instance.GetStatusEffect(nameHash) is StatusEffect template) m_statusEffects.Add(effect = template.Clone());
    else if (effect != null && resetTime) effect.m_time = 0;
    return effect;
  }
  public void RemoveStatusEffect(int nameHash, bool quiet) => m_statusEffects.RemoveAll(s => s.name.GetStableHashCode() == nameHash);
  public void ModifyHealthRegen(ref float regenMultiplier) { foreach (var s in m_statusEffects) s.ModifyHealthRegen(ref regenMultiplier); }
  public void ModifyStaminaRegen(ref float staminaRegen) { foreach (var s in m_statusEffects) s.ModifyStaminaRegen(ref staminaRegen); }
  public void ModifyEitrRegen(ref float eitrRegen) { foreach (var s in m_statusEffects) s.ModifyEitrRegen(ref eitrRegen); }
  public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (var s in m_statusEffects) s.ModifySwimStaminaUsage(baseStaminaUse, ref staminaUse); }
  public void Update(float dt)
  {
    foreach (var s in m_statusEffects.ToArray()) { s.UpdateStatusEffect(dt); if (s.IsDone()) m_statusEffects.Remove(s); }
  }
}

public class StatusEffect : ScriptableObject
{
  public string m_name = "";
  public Sprite m_icon;
  public float m_ttl, m_time;
  public virtual void UpdateStatusEffect(float dt) => m_time += dt;
  public virtual bool IsDone() => m_ttl > 0 && m_time > m_ttl;
  public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
  public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
  public virtual void ModifyEitrRegen(ref float eitrRegen) { }
  public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
  public virtual string GetTooltipString() => "";
  public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class Demister : MonoBehaviour { public ParticleSystemForceField m_forceField; }

public class Fish : MonoBehaviour { public GameObject m_pickupItem; }

public class FishingFloat : MonoBehaviour
{
  public Character m_owner;
  public float m_pullStaminaUse = 10;
  public Character GetOwner() => m_owner;
  /// <summary>Reeling in costs the owner stamina each physics step.</summary>
  public void FixedUpdate() { if (GetOwner() is Player owner) owner.UseStamina(m_pullStaminaUse * Time.deltaTime); }
  public void Catch(Fish fish, Character owner) => ((Humanoid)owner).GetInventory().AddItem(fish.GetComponent<ItemDrop>().m_itemData.Clone());
}
