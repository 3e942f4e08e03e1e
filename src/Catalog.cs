/*
 * Defines a fixed table of ship effects, each with a value range, an optional gem color, a minimum
 * rarity and flags, plus small helpers for combining percentages. EffectSpec builds a prefixed Id
 * from its key and interpolates a gem's value by rarity. Catalog.All lists every spec, and ById
 * indexes them by Id so the EpicLoot patches can look them up. Specs with a Gem color are reached
 * only through sockets; the rest go through the normal enchant pool.
 */
using System;
using System.Linq;

namespace SyroNia.EpicShips
{
    internal sealed class EffectSpec
    {
        internal readonly string Key;
        internal readonly string Name;
        /// <summary>
        /// Format string whose {0} receives the effect's value; the fixed 1..1 effects such as
        /// PlayerWard have no placeholder.
        /// </summary>
        internal readonly string Description;
        /// <summary>
        /// Empty for ordinary enchant effects; otherwise the ShardType name that ShipGemEffects
        /// matches, which also keeps the spec out of ShipEffectPool.
        /// </summary>
        internal readonly string Gem;
        internal readonly string Requires;
        /// <summary>
        /// Low and High bound the value: GemValue gives Low at MinimumRarity and High at rarity 5.
        /// </summary>
        internal readonly float Low;
        internal readonly float High;
        internal readonly float Weight;
        /// <summary>
        /// Lowest rarity the effect has a value for; ShipGemEffects fills values only from here up
        /// to 5.
        /// </summary>
        internal readonly int MinimumRarity;
        internal readonly bool Defensive;
        /// <summary>
        /// The fixed prefix plus Key, so every Key must be unique for ById to build.
        /// </summary>
        internal string Id { get { return "FHEpicShips" + Key; } }
        internal EffectSpec(string key, string name, string description, float low, float high, string gem = "", int min = 0, float weight = 100f, string requires = "", bool defensive = false){Key=key;Name=name;Description=description;Low=low;High=high;Gem=gem;MinimumRarity=min;Weight=weight;Requires=requires;Defensive=defensive;}
        /// <summary>
        /// Linear interpolation: for GemRed (3..15, min 0) at rarity 2 it returns 3 + 12 * 2 / 5 =
        /// 7.8, and at rarity 5 it returns exactly High. The division is in float because High -
        /// Low is a float.
        /// </summary>
        internal float GemValue(int rarity){return Low + (High - Low) * (rarity - MinimumRarity) / (5 - MinimumRarity);}
    }

    internal static class Catalog
    {
        /// <summary>
        /// Exact, case-sensitive match against the three packed ship prefab names; any other value,
        /// including null, gives false.
        /// </summary>
        internal static bool IsShip(string prefab){return prefab == "PortableShips_PackedKarve" || prefab == "PortableShips_PackedLongship" || prefab == "PortableShips_PackedDrakkar";}
        /// <summary>
        /// Combines percentage reductions multiplicatively into a damage multiplier, clamping each
        /// input to 0..75. Reduce(10, 30) gives 0.9 * 0.7 = 0.63, while Reduce(80, 50) gives 0.25 *
        /// 0.5 = 0.125, which the floor raises to 0.25. With no arguments it returns 1.
        /// </summary>
        internal static float Reduce(params float[] reductions){float c = 1f; foreach (float g in reductions) c *= 1f - Math.Max(0f, Math.Min(75f, g)) / 100f; return Math.Max(0.25f, c);}
        /// <summary>
        /// Caps the total but not each value: SumCap(50, 30, 30) = 50. There is no lower bound, and
        /// no values sum to 0.
        /// </summary>
        internal static float SumCap(float cap, params float[] values){return Math.Min(cap, values.Sum());}
        /// <summary>
        /// For gem lookups the first spec with a matching color wins. Positional arguments after
        /// high are gem and then min; Tailwind and Immortal need rarity 3 and carry weights 1 and
        /// 0.1 against the default 100.
        /// </summary>
        internal static readonly EffectSpec[] All = new[]
        {
            new EffectSpec("Hull", "Stout Hull", "+{0}% vanilla hull health", 10, 30, defensive:true),
            new EffectSpec("Physical", "Ironbound", "{0}% less physical hull damage", 5, 15, defensive:true),
            new EffectSpec("Fire", "Emberward", "{0}% less fire hull damage", 10, 30, defensive:true),
            new EffectSpec("Impact", "Wavebreaker", "{0}% less collision and wave damage", 15, 40, defensive:true),
            new EffectSpec("PlayerWard", "Crew's Covenant", "Immune to player damage", 1, 1, defensive:true),
            new EffectSpec("Sail", "Fair Winds", "+{0}% sail propulsion", 5, 15), new EffectSpec("Row", "Tireless Oars", "+{0}% rowing propulsion", 10, 25),
            new EffectSpec("Steer", "Nimble Keel", "+{0}% steering response", 10, 25), new EffectSpec("Drift", "Steady Keel", "{0}% less sideways drift", 10, 25),
            new EffectSpec("Mend", "Mender's Blessing", "+{0}% hull regen/s (stopped, out of combat)", 0.1f, 0.3f, defensive:true),
            new EffectSpec("Swim", "Sheltering Voyage", "-{0}% swim stamina use (10m)", 5, 15),
            new EffectSpec("Mist", "Mistwatch", "+{0}% wisplight range", 15, 40, requires:"wisp"), new EffectSpec("Horn", "Njörðr's Favor", "{0}% less horn cooldown", 10, 25, requires:"horn"),
            new EffectSpec("Cast", "Quickening Runes", "+{0}% shrink/summon speed", 10, 30), new EffectSpec("Tailwind", "Njorn's Chosen", "Always tailwind", 1, 1, min:3, weight:1),
            new EffectSpec("Immortal", "Oden's Chosen", "Indestructible hull", 1, 1, min:3, weight:.1f), new EffectSpec("VoyagerEitr", "Voyager: Arcane Passage", "Voyager +{0}% Eitr regen", 15, 40),
            new EffectSpec("VoyagerHealth", "Voyager: Restful Passage", "Voyager +{0}% health regen", 20, 50), new EffectSpec("VoyagerStamina", "Voyager: Tireless Passage", "Voyager +{0}% stamina regen", 15, 40),
            new EffectSpec("GemRed", "Heartwood", "+{0}% vanilla hull health", 3, 15, "Red", defensive:true), new EffectSpec("GemYellow", "Oarsman", "+{0}% rowing propulsion", 3, 15, "Yellow"),
            new EffectSpec("GemCyan", "Runic Conduit", "+{0}% shrink/summon speed", 3, 15, "Cyan"), new EffectSpec("GemOrange", "Emberguard", "{0}% less fire hull damage", 5, 25, "Orange", defensive:true),
            new EffectSpec("GemPink", "Dancer's Keel", "+{0}% steering response", 4, 20, "Pink"), new EffectSpec("GemBlack", "Night Voyager", "+{0}% sail propulsion at night", 4, 20, "Black"),
            new EffectSpec("GemWhite", "Day Voyager", "+{0}% sail propulsion during daytime", 4, 20, "White"), new EffectSpec("GemGreen", "Sure Keel", "{0}% less sideways drift", 4, 20, "Green"),
            new EffectSpec("GemPurple", "Echoing Horn", "{0}% less horn cooldown", 3, 15, "Purple", requires:"horn"), new EffectSpec("GemGrey", "Angler's Haven", "-{0}% fishing stamina use", 5, 25, "Grey"),
            new EffectSpec("GemDarkRed", "Battlewake", "+{0}% speed after enemy hit (10s)", 5, 25, "DarkRed"), new EffectSpec("GemDarkGreen", "Venomward", "-{0}% passenger poison damage", 3, 15, "DarkGreen"),
            new EffectSpec("GemDarkBlue", "Winterhold", "-{0}% passenger frost damage", 3, 15, "DarkBlue"), new EffectSpec("GemDarkPurple", "Spiteful Hull", "{0}% enemy damage reflection", 5, 20, "DarkPurple", defensive:true),
            new EffectSpec("GemGolden", "Fortunate Catch", "+{0}% extra fish chance", 2, 10, "Golden"), new EffectSpec("GemLightBlue", "Stormsail", "+{0}% sail propulsion during storms", 5, 25, "LightBlue"),
            new EffectSpec("GemLightGreen", "Healing Anchorage", "+{0}% hull regen/min (stopped, out of combat)", 0.5f, 2, "LightGreen", defensive:true), new EffectSpec("GemPeach", "Mariner's Endurance", "-{0}% swim stamina use (10m)", 5, 20, "Peach"),
            new EffectSpec("GemFirewalker", "Cinderwake", "-{0}% boiling-water hull damage", 15, 50, "Firewalker", 2, defensive:true), new EffectSpec("GemStormcaller", "Thunderous Horn", "+{0}% speed after horn (20s)", 10, 25, "Stormcaller", 2, requires:"horn"),
            new EffectSpec("GemEikthyr", "Stag's Passage", "+{0}% passenger stamina regen", 5, 15, "Eikthyr", 1), new EffectSpec("GemElder", "Ancient Timber", "{0}% less collision and wave damage", 10, 30, "Elder", 1, defensive:true),
            new EffectSpec("GemBonemass", "Living Bulwark", "-{0}% enemy physical hull damage", 5, 20, "Bonemass", 2, defensive:true), new EffectSpec("GemModer", "Dragon's Breath", "{0}% less headwind penalty", 15, 40, "Moder", 2),
            new EffectSpec("GemYagluth", "King's Sanctuary", "-{0}% passenger fire/frost/lightning damage", 5, 15, "Yagluth", 3), new EffectSpec("GemQueen", "Queen's Insight", "+{0}% passenger Eitr regen", 10, 30, "Queen", 3),
            new EffectSpec("GemFader", "Last Ember", "{0}% hull shield below 25% HP (15m cooldown)", 5, 15, "Fader", 4, defensive:true)
        };
        /// <summary>
        /// ToDictionary throws on a duplicate Id during static initialization, so a repeated Key
        /// breaks the whole class.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<string,EffectSpec> ById=All.ToDictionary(e=>e.Id,StringComparer.Ordinal);
    }
}
