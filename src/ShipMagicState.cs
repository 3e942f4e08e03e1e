/*
 * Holds the per-ship state that is stored in the ZDO under Key: the shield, several UTC-tick
 * timers and the enchanted item JSON in Magic. Encode validates the state, serializes it and wraps
 * the text in an envelope together with a Base64 SHA-256 of that exact text. Decode reverses this:
 * it checks the hash first, then deserializes and validates. Validate limits versions, rarities,
 * counts and effect ranges against Catalog entries. Values folds the item's direct and socketed
 * effects into a map from name to value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyroNia.EpicShips
{
internal sealed class ShipMagicState
{
  internal const string Key = "SyroNia.EpicShips.State";
  public int Version = 1;
  /// <summary>
  /// Each new instance gets a fresh GUID in "N" form (32 hex digits, no hyphens), which is the
  /// format Validate requires.
  /// </summary>
  public string Identity = Guid.NewGuid().ToString("N"), Magic = "";
  public long FaderReady, LastDamage, BattleUntil, HornBurstUntil;
  public float ShieldHealth;

  /// <summary>
  /// Magic is compared as parsed JSON, not as raw text, so formatting differences do not count. Two
  /// empty strings match, and an empty string never matches a non-empty one. Validate throws on
  /// either state if it is invalid.
  /// </summary>
  internal bool SameRestoredMagic(ShipMagicState expected)
  {
    Validate();
    expected.Validate();
    if (Identity != expected.Identity || Version != expected.Version) return false;
    if (string.IsNullOrEmpty(Magic) || string.IsNullOrEmpty(expected.Magic))
      return string.IsNullOrEmpty(Magic) && string.IsNullOrEmpty(expected.Magic);
    return JToken.DeepEquals(ReadObject(Magic), ReadObject(expected.Magic));
  }

  internal Dictionary<string,float> Values()
  {
    var values = new Dictionary<string,float>(StringComparer.Ordinal);
    void Add(JToken effect) {
      var name = (string)effect["EffectType"] ?? ""; var value = (float?)effect["EffectValue"] ?? 0f;
      // When a name repeats, the larger value is kept, and a lone negative value becomes 0.
      // Validate allows a name once among Effects and once among Sockets, so Sail 10 in Effects
      // and Sail 15 in a socket yield 15.
      values[name] = Math.Max(values.TryGetValue(name,out var old) ? old : 0f, value);
    }
    if (string.IsNullOrEmpty(Magic)) return values;
    var item = ReadObject(Magic);
    // An unidentified item contributes no effects.
    if (item["IsUnidentified"]?.Value<bool?>() == true) return values;
    foreach (var effect in item["Effects"] ?? new JArray()) Add(effect);
    // Null entries in Sockets are empty slots and are skipped.
    foreach (var socket in item["Sockets"] ?? new JArray()) if (socket.Type != JTokenType.Null && socket["Effect"] != null) Add(socket["Effect"]);
    return values;
  }

  internal void Validate()
  {
    if (Version != 1 || !Guid.TryParseExact(Identity, "N", out _) ||
      ShieldHealth < 0f || ShieldHealth > 200000000f || Single.IsNaN(ShieldHealth) || Single.IsInfinity(ShieldHealth))
      throw new InvalidDataException("Invalid enchanted ship state");
    foreach (var value in new[] { FaderReady, LastDamage, BattleUntil, HornBurstUntil })
      if (value < 0 || value > DateTime.MaxValue.Ticks) throw new InvalidDataException("Invalid enchanted ship cooldown");
    if (string.IsNullOrEmpty(Magic)) return;
    var item = ReadObject(Magic);
    // A missing Rarity reads as −1 and a missing Version as 0, and the check below rejects both.
    var rarity = item["Rarity"]?.Value<int?>() ?? -1; var itemVersion = item["Version"]?.Value<int?>() ?? 0;
    if (rarity < 0 || rarity > 5 || itemVersion < 1 || itemVersion > 3 ||
      (item["SocketCount"]?.Value<int?>() ?? 0) < 0 || (item["SocketCount"]?.Value<int?>() ?? 0) > 16)
      throw new InvalidDataException("Unsupported Epic Loot ship item version, rarity or sockets");
    var effects = item["Effects"] as JArray ?? throw new InvalidDataException("Missing ship effects");
    var sockets = item["Sockets"] as JArray ?? new JArray();
    // The filled socket array may not hold more entries than SocketCount declares.
    if (effects.Count > 16 || sockets.Count > 16 || sockets.Count > (item["SocketCount"]?.Value<int?>() ?? 0))
      throw new InvalidDataException("Too many ship effects/sockets");
    var seen = new HashSet<string>();
    void Check(JToken effect, bool socket, int min) {
      var name = (string)effect["EffectType"] ?? ""; var value = (float?)effect["EffectValue"] ?? Single.NaN;
      // The range check allows 0.01 of slack at each end. An effect is rejected when its item or
      // socket rarity is below the effect's minimum. An effect whose spec has a Gem is accepted
      // only inside a socket.
      if (!Catalog.ById.TryGetValue(name, out var spec) || !seen.Add(name) || Single.IsNaN(value) || Single.IsInfinity(value) ||
        value < spec.Low - .01f || value > spec.High + .01f || min < spec.MinimumRarity || (!socket && spec.Gem.Length != 0))
        throw new InvalidDataException("Unknown, duplicate or out-of-range ship effect: " + name);
    }
    foreach (var effect in effects) Check(effect, false, rarity);
    // The duplicate check restarts here, so a name may appear once in Effects and once again among
    // Sockets.
    seen.Clear();
    foreach (var socket in sockets) if (socket.Type != JTokenType.Null) {
      var effect = socket["Effect"] ?? throw new InvalidDataException("Missing socket effect");
      var socketRarity = socket["SourceRarity"]?.Value<int?>() ?? -1;
      if (socketRarity < 0 || socketRarity > 5 || ((string)socket["SourcePrefab"] ?? "").Length > 120)
        throw new InvalidDataException("Invalid socket source");
      Check(effect, true, socketRarity);
    }
  }

  internal string Encode()
  {
    Validate();
    var payload = JsonConvert.SerializeObject(this);
    // The payload is stored as a string property, so the hash covers exactly the text that Decode
    // deserializes.
    var text = new JObject { ["Payload"] = payload, ["Sha256"] = Hash(payload) }.ToString(Formatting.None);
    // Both the character count and the UTF-8 byte count must stay within 65536.
    if (text.Length > 65536 || Encoding.UTF8.GetByteCount(text) > 65536) throw new InvalidDataException("Enchanted ship data exceeds 64 KiB");
    return text;
  }
  internal static ShipMagicState Decode(string encoded)
  {
    // A blank ZDO value yields a fresh state with a new Identity.
    if (string.IsNullOrEmpty(encoded)) return new ShipMagicState();
    var envelope = ReadObject(encoded);
    var payload = (string)envelope["Payload"] ?? "";
    // A missing Sha256 property never equals the computed hash, so it also fails here.
    if (Hash(payload) != (string)envelope["Sha256"]) throw new InvalidDataException("Enchanted ship checksum failed");
    var state = JsonConvert.DeserializeObject<ShipMagicState>(payload, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 24 }) ?? throw new InvalidDataException("Missing enchanted ship state");
    state.Validate();
    return state;
  }
  internal static JObject ReadObject(string value)
  {
    if (value.Length > 65536 || Encoding.UTF8.GetByteCount(value) > 65536) throw new InvalidDataException("Oversized enchanted ship JSON");
    // DateParseHandling.None keeps date-like strings as plain strings when they are loaded.
    using var reader = new JsonTextReader(new StringReader(value)) { MaxDepth = 24, DateParseHandling = DateParseHandling.None };
    return JObject.Load(reader);
  }
  private static string Hash(string value) { using var sha=SHA256.Create(); return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value))); }
}
}
