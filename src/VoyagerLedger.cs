/*
 * Keeps time-limited Health, Stamina and Eitr bonuses for one owner. Each grant is keyed by stat
 * and by strength in hundredths of a percent, with a UTC-tick expiry. Grant adds or refreshes a
 * 10-minute entry. Value reports the strongest live grant, and Remaining reports the seconds until
 * the last expiry. Every query prunes expired entries first. Decode rejects any data whose stats,
 * strengths or expiries fall outside what Grant could produce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace SyroNia.EpicShips
{
internal sealed class VoyagerLedger
{
  // stat => strength in hundredths of a percent => expiry in UTC ticks.
  public Dictionary<string,Dictionary<int,long>> Grants = new();

  internal void Grant(string stat, float percent, long now)
  {
    if (stat != "Health" && stat != "Stamina" && stat != "Eitr") throw new ArgumentException("Invalid Voyager stat");
    if (Single.IsNaN(percent) || Single.IsInfinity(percent) || percent < 0f || percent > 50f) throw new ArgumentException("Invalid Voyager strength");
    // A zero strength is a no-op and creates no entry.
    if (percent == 0f) return;
    Prune(now);
    if (!Grants.TryGetValue(stat, out var byStrength)) Grants[stat] = byStrength = new Dictionary<int,long>();
    // Re-granting the same strength overwrites its expiry, so grants do not stack. For example,
    // 12.5% becomes key 1250, expiring ten minutes from now. checked turns a tick overflow into an
    // exception.
    byStrength[(int)Math.Round(percent * 100f)] = checked(now + TimeSpan.FromMinutes(10).Ticks);
  }
  /// <summary>
  /// Returns the strongest grant, not the sum: live grants of 1250 and 800 return 12.5.
  /// </summary>
  internal float Value(string stat, long now) { Prune(now); return Grants.TryGetValue(stat, out var values) && values.Count > 0 ? values.Keys.Max() / 100f : 0f; }
  /// <summary>
  /// After pruning, every expiry is later than now, so any non-zero result is positive.
  /// </summary>
  internal double Remaining(long now) { Prune(now); return Grants.Count == 0 ? 0 : TimeSpan.FromTicks(Grants.Values.SelectMany(v => v.Values).Max() - now).TotalSeconds; }
  /// <summary>
  /// Keys are copied with ToArray so entries can be removed while the loop runs.
  /// </summary>
  internal void Prune(long now) { foreach (var stat in Grants.Keys.ToArray()) { foreach (var old in Grants[stat].Where(g => g.Value <= now).Select(g => g.Key).ToArray()) Grants[stat].Remove(old); if (Grants[stat].Count == 0) Grants.Remove(stat); } }
  internal string Encode() => JsonConvert.SerializeObject(this);
  internal static VoyagerLedger Decode(string raw, long now)
  {
    if (raw.Length > 64 * 1024) throw new ArgumentException("Oversized Voyager data");
    // A JSON null deserializes to an empty ledger.
    var value = JsonConvert.DeserializeObject<VoyagerLedger>(raw, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 8 }) ?? new VoyagerLedger();
    if (value.Grants == null || value.Grants.Count > 3) throw new ArgumentException("Invalid Voyager data");
    foreach (var stat in value.Grants) {
      if ((stat.Key != "Health" && stat.Key != "Stamina" && stat.Key != "Eitr") || stat.Value == null || stat.Value.Count > 5001) throw new ArgumentException("Invalid Voyager data");
      // Keys 1–5000 match the 0–50% range that Grant accepts, and no expiry may lie more than ten
      // minutes past now.
      foreach (var grant in stat.Value)
        if (grant.Key <= 0 || grant.Key > 5000 || grant.Value < 0 || grant.Value > DateTime.MaxValue.Ticks || grant.Value > now + TimeSpan.FromMinutes(10).Ticks) throw new ArgumentException("Invalid Voyager expiry or value");
    }
    value.Prune(now);
    return value;
  }
}
}
