/*
 * Turns Portable Ships vessels into Epic Loot magic items and applies their enchantment values
 * both to the ship and to the player aboard. Awake registers one Epic Loot effect per catalog
 * spec, then hands Portable Ships a set of delegates. Those delegates copy the encoded
 * ShipMagicState between a packed item's custom data and a placed ship's ZDO, and scale hull
 * health, cast time and horn cooldown. Each frame, Update runs PassengerBuffs.Tick, which
 * refreshes static fields that VoyagerStatus and the Harmony patches at the end read. Patching
 * runs last in Awake, after every registration has succeeded.
 */
using BepInEx;
using BepInEx.Bootstrap;
using EpicLoot;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PortableShips;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using static ItemDrop;
namespace SyroNia.EpicShips;
[BepInPlugin(Id,"EpicShips","0.1.5")][BepInDependency("portable.ships","0.12.6")][BepInDependency("randyknapp.mods.epicloot","0.14.13")][NetworkCompatibility(CompatibilityLevel.EverybodyMustHaveMod, VersionStrictness.Patch)]
public sealed class EpicShipsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// nextError holds the unscaled time before which Update logs no further passenger-effect
    /// errors, so one repeating failure is logged at most once every 10 seconds.
    /// </summary>
    public const string Id="SyroNia.EpicShips"; internal static EpicShipsPlugin Instance=null!; Harmony patches=null!; float nextError; internal void LoggerMessage(string message)=>Logger.LogWarning(message);
    void Awake(){Instance=this;
        // Any other Epic Loot version throws here, before any effect, delegate, status effect or
        // patch is registered.
        if(API.GetPluginVersion()!="0.14.13")throw new InvalidOperationException("EpicShips 0.1.5 requires the inspected Epic Loot 0.14.13 API.");
        // The filter returns false for ship items and true for every other item.
        RegisterEffects(); API.RegisterSacrificeFilter(Id,delegate(ItemData item)
        {
            return !IsShip(item);
        }); API.AddMagicItemChangedListener(OnMagicChanged);
        // Pack-side delegates: Capture copies ZDO state onto the item, Validate checks it, Restore
        // writes it to the new ship's ZDO and Verify compares the two.
        ShipAddonAPI.Register(Id,delegate(Ship ship,ItemData item)
        {
            Capture(ship,item);
        },delegate(ItemData item)
        {
            Validate(item);
        },delegate(ZDO zdo,ItemData item)
        {
            Restore(zdo,item);
        },delegate(Ship ship,ItemData item)
        {
            Verify(ship,item);
        },delegate(ZDO z,float hp)
        {
            // SumCap's result is used as a percentage of BaseHealth. For example, a result of 20
            // on a Karve adds 500*20/100=100 to the incoming hp.
            return hp+BaseHealth(z)*Catalog.SumCap(60f,Values(z).Get("Hull"),Values(z).Get("GemRed"))/100f;
        },delegate(ZDO z,float seconds)
        {
            // Reduce's result is a multiplier on the incoming seconds, read from the placed ship's
            // ZDO values.
            return seconds*Catalog.Reduce(Values(z).Get("Cast"),Values(z).Get("GemCyan"));
        },delegate(ItemData item,float seconds)
        {
            // Same cast formula as the ZDO version, but reads values decoded from a packed item,
            // where no ZDO exists yet.
            var values=ItemState(item).Values(); return seconds*Catalog.Reduce(values.Get("Cast"),values.Get("GemCyan"));
        },delegate(ZDO z,float seconds)
        {
            // The delegate after this one stores a HornBurstUntil of now plus 20 seconds when
            // GemStormcaller is positive, or 0 otherwise, and writes it back only for ships that
            // carry magic.
            return seconds*Catalog.Reduce(Values(z).Get("Horn"),Values(z).Get("GemPurple"));
        },delegate(ZDO z)
        {var s=State(z);if(string.IsNullOrEmpty(s.Magic))return;s.HornBurstUntil=Values(z).Get("GemStormcaller")>0?DateTime.UtcNow.AddSeconds(20).Ticks:0;z.Set(ShipMagicState.Key,s.Encode());});
        // The asset name must stay "EpicShips_Voyager", because PassengerBuffs.Tick adds and
        // removes the effect by that name's stable hash.
        var voyager=ScriptableObject.CreateInstance<VoyagerStatus>();
        voyager.name="EpicShips_Voyager"; voyager.m_name="Voyager";
        ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(voyager,false));
        patches=new Harmony(Id); patches.PatchAll(); Logger.LogInfo("EpicShips 0.1.5: 19 ship enchantments, 27 shardstone effects and Voyager registered. Live testing required.");
    }
    /// <summary>
    /// Skipped until both a local player and ZNet exist. Exceptions are caught so a failing tick
    /// can't break Update.
    /// </summary>
    void Update(){if(!Player.m_localPlayer||!ZNet.instance)return;try{PassengerBuffs.Tick(Player.m_localPlayer);}catch(Exception e){if(Time.unscaledTime>=nextError){nextError=Time.unscaledTime+10;Logger.LogError("EpicShips passenger effects: "+e.Message);}}}
    /// <summary>
    /// Undoes the listener and patches that Awake installed; patches may still be null if Awake
    /// threw before creating them.
    /// </summary>
    void OnDestroy(){API.RemoveMagicItemChangedListener(OnMagicChanged);patches?.UnpatchSelf();}
    /// <summary>
    /// A ConditionalWeakTable lets a cached entry be collected with its ZDO, so the cache holds no
    /// ZDO in memory by itself.
    /// </summary>
    static readonly ConditionalWeakTable<ZDO,Cached> Cache=new();
    /// <summary>
    /// Raw is the last encoded string seen on the ZDO; State and Values were decoded from exactly
    /// that string.
    /// </summary>
    sealed class Cached
    {public string Raw="";public ShipMagicState State=new();public Dictionary<string,float> Values=new();}
    internal static bool IsShip(ItemData item)=>item!=null&&item.m_dropPrefab&&Catalog.IsShip(item.m_dropPrefab.name);
    /// <summary>
    /// Starts from the state stored in custom data, then replaces Magic with Epic Loot's current
    /// JSON. A literal "null" or empty answer keeps the stored Magic. Stored magic with no Epic
    /// Loot data throws instead of returning a state that lost its enchantment.
    /// </summary>
    internal static ShipMagicState ItemState(ItemData item)
    {
        var state=ShipMagicState.Decode(item.m_customData.TryGetValue(ShipMagicState.Key,out var v)?v:"");
        var magic=API.GetMagicItemJson(item);
        if(!string.IsNullOrEmpty(state.Magic)&&string.IsNullOrEmpty(magic))throw new InvalidOperationException("The packed ship's Epic Loot data is missing; keep the item for recovery.");
        if(!string.IsNullOrEmpty(magic)&&magic!="null")state.Magic=magic;
        state.Validate();return state;
    }
    /// <summary>
    /// For enchanted ships only: without GemFader, ShieldHealth is zeroed. The state is then
    /// re-encoded and the item is marked as needing this addon.
    /// </summary>
    static void OnMagicChanged(ItemData item,string reason)
    {
        if(!IsShip(item))return;var state=ItemState(item);if(string.IsNullOrEmpty(state.Magic))return;
        if(state.Values().Get("GemFader")<=0)state.ShieldHealth=0;
        item.m_customData[ShipMagicState.Key]=state.Encode();ShipAddonAPI.Require(item,Id);
    }
    /// <summary>
    /// Decoding runs only when the ZDO's raw string differs from the cached one. Repeated reads of
    /// an unchanged ship cost one string comparison.
    /// </summary>
    static Cached Read(ZDO zdo)
    {
        var cached=Cache.GetValue(zdo,_=>new Cached());
        var raw=zdo.GetString(ShipMagicState.Key,"");
        if(cached.Raw!=raw){cached.State=ShipMagicState.Decode(raw);cached.Values=cached.State.Values();cached.Raw=raw;}
        return cached;
    }
    internal static ShipMagicState State(ZDO zdo)=>Read(zdo).State;
    internal static Dictionary<string,float> Values(ZDO zdo)=>Read(zdo).Values;
    /// <summary>
    /// Any decode or validation exception counts as not enchanted.
    /// </summary>
    internal static bool Valid(ZDO zdo){try{return !string.IsNullOrEmpty(State(zdo).Magic);}catch{return false;}}
    /// <summary>
    /// Karve gives 500, VikingShip 1000, and any other prefab 3000.
    /// </summary>
    internal static float BaseHealth(ZDO zdo)=>zdo.GetPrefab()=="Karve".GetStableHashCode()?500:zdo.GetPrefab()=="VikingShip".GetStableHashCode()?1000:3000;
    /// <summary>
    /// Runs when a ship is packed. The wisp flag is copied even for ships with no enchantment. A
    /// Portable Ships rename overwrites DisplayName inside the magic JSON before Epic Loot applies
    /// it, so the item shows the ship's chosen name.
    /// </summary>
    static void Capture(Ship ship,ItemData item)
    {
        var zdo=ship.GetComponent<ZNetView>().GetZDO();
        if(zdo.GetBool("WispUpgraded",false))item.m_customData["SyroNia.EpicShips.HasWisp"]="1";
        var raw=zdo.GetString(ShipMagicState.Key,""); if(string.IsNullOrEmpty(raw))return;
        var state=ShipMagicState.Decode(raw);
        if(!string.IsNullOrEmpty(state.Magic)&&item.m_customData.TryGetValue("PortableShips.ShipName",out var rename)&&!string.IsNullOrEmpty(rename))
        {var magic=ShipMagicState.ReadObject(state.Magic);magic["DisplayName"]=rename;state.Magic=magic.ToString(Formatting.None);}
        // A rejected apply throws, so the pack does not go ahead with an item that lost its magic.
        if(!string.IsNullOrEmpty(state.Magic)&&!API.ApplyMagicItemJson(item,state.Magic))throw new InvalidOperationException("Epic Loot could not restore the ship item's magic data.");
        item.m_customData[ShipMagicState.Key]=state.Encode();ShipAddonAPI.Require(item,Id);
    }
    /// <summary>
    /// Throws when the item lists this addon as required but has no state, or when a socketed gem's
    /// SourcePrefab is absent from ObjectDB. The gem check is skipped while ObjectDB is not loaded.
    /// </summary>
    static void Validate(ItemData item)
    {
        if(!IsShip(item))return;
        if(item.m_customData.TryGetValue("PortableShips.RequiredAddons",out var required)&&required.Split(';').Contains(Id)&&!item.m_customData.ContainsKey(ShipMagicState.Key))throw new InvalidOperationException("The packed ship's addon snapshot is missing; keep the item for recovery.");
        var state=ItemState(item);
        if(string.IsNullOrEmpty(state.Magic))return;
        foreach(var socket in ShipMagicState.ReadObject(state.Magic)["Sockets"]??new JArray())
        {var prefab=(string?)socket?["SourcePrefab"]??"";if(prefab.Length>0&&ObjectDB.instance&&!ObjectDB.instance.GetItemPrefab(prefab))throw new InvalidOperationException("Missing socketed ship gem: "+prefab);}
        item.m_customData[ShipMagicState.Key]=state.Encode();ShipAddonAPI.Require(item,Id);
    }
    /// <summary>
    /// Items packed without state leave the ZDO untouched.
    /// </summary>
    static void Restore(ZDO zdo,ItemData item)
    {
        if(!item.m_customData.ContainsKey(ShipMagicState.Key))return;
        var state=ItemState(item); zdo.Set(ShipMagicState.Key,state.Encode());
    }
    /// <summary>
    /// A mismatch between the restored ZDO state and the item state throws, leaving the item in
    /// place.
    /// </summary>
    static void Verify(Ship ship,ItemData item)
    {
        if(!item.m_customData.ContainsKey(ShipMagicState.Key))return;
        if(!State(ship.GetComponent<ZNetView>().GetZDO()).SameRestoredMagic(ItemState(item)))throw new InvalidOperationException("Enchanted ship restoration failed; item retained for recovery.");
    }
    /// <summary>
    /// Gem effects (non-empty Gem) are NoRoll and can't be augmented or runified. Immortal and
    /// Tailwind also can't be runified. Each effect is allowed only from MinimumRarity up to rarity
    /// 5.
    /// </summary>
    static void RegisterEffects()
    {
        // Each spec gets its own requirement name, which points Epic Loot back to Allowed with
        // that spec.
        foreach(var spec in Catalog.All){string guard="SyroNia.EpicShips."+spec.Key;
            API.RegisterMagicEffectRequirement(guard,delegate(ItemData item,object? magic,string type,bool loot,bool augment,bool rune){return Allowed(item,magic as MagicItem,spec);});
            var def=new MagicItemEffectDefinition{Type=spec.Id,DisplayText=spec.Description,Description=spec.Description,SelectionWeight=spec.Weight,CanBeAugmented=spec.Gem.Length==0,
                CanBeRunified=spec.Gem.Length==0&&spec.Key!="Immortal"&&spec.Key!="Tailwind",Requirements=new MagicItemEffectRequirements{NoRoll=spec.Gem.Length>0,ExclusiveSelf=true,ExternalRequirements=new()
                {guard},AllowedRarities=Enumerable.Range(spec.MinimumRarity,6-spec.MinimumRarity).Select(i=>(ItemRarity)i).ToList()}};
            // t runs from 0 at MinimumRarity to 1 at rarity 5. With Low 10, High 30 and
            // MinimumRarity 3, the ranges are 10–17 at 3, 16.5–23.5 at 4 and 23–30 at 5. A
            // MinimumRarity of 5 gives t=0, so the range is Low to Low+0.35*(High-Low).
            for(int r=spec.MinimumRarity;r<6;r++){float t=(float)(r-spec.MinimumRarity)/Math.Max(1,5-spec.MinimumRarity);
                var value=new MagicItemEffectDefinition.ValueDef{MinValue=spec.Low+(spec.High-spec.Low)*t*.65f,MaxValue=spec.Low+(spec.High-spec.Low)*(.35f+.65f*t),Increment=spec.High<1?.01f:1};
                // The per-rarity field is found by reflection from the rarity's enum name.
                typeof(MagicItemEffectDefinition.ValuesPerRarityDef).GetField(((ItemRarity)r).ToString())!.SetValue(def.ValuesPerRarity,value);}
            // An empty result from Epic Loot counts as a rejection and stops Awake.
            if(string.IsNullOrEmpty(API.AddMagicEffect(JsonConvert.SerializeObject(def))))throw new InvalidOperationException("Epic Loot rejected "+spec.Id);
        }
    }
    /// <summary>
    /// Requires a ship item whose Portable Ships state is "ready". Horn effects need the WindHorn
    /// flag. Wisp effects need the LongshipUpgrades key plus the wisp flag that Capture copied.
    /// </summary>
    internal static bool Allowed(ItemData item,MagicItem? magic,EffectSpec spec)
    {
        if(!IsShip(item))return false;
        if(!item.m_customData.TryGetValue("PortableShips.State",out var ready)||ready!="ready")return false;
        if(spec.Requires=="horn"&&(!item.m_customData.TryGetValue("PortableShips.WindHorn",out var horn)||horn!="1"))return false;
        if(spec.Requires=="wisp")
        {if(!item.m_customData.TryGetValue("PortableShips.LongshipUpgrades",out var upgrade))return false;
         if(!item.m_customData.TryGetValue("SyroNia.EpicShips.HasWisp",out var fallback)||fallback!="1")return false;}
        // Socketed effects count alongside rolled ones, so the exclusions below also see gems.
        var existing=magic==null?Array.Empty<string>():magic.Effects.Concat(magic.Sockets.Where(s=>s?.Effect!=null).Select(s=>s.Effect!)).Select(e=>e.EffectType).ToArray();
        if(spec.Defensive&&existing.Contains("FHEpicShipsImmortal"))return false;
        if(spec.Key=="Immortal"&&existing.Any(id=>Catalog.ById.TryGetValue(id,out var other)&&other.Defensive))return false;
        // && binds tighter than ||, so this blocks Tailwind next to GemModer, and GemModer next to
        // Tailwind.
        if(spec.Key=="Tailwind"&&existing.Contains("FHEpicShipsGemModer")||spec.Key=="GemModer"&&existing.Contains("FHEpicShipsTailwind"))return false;
        return true;
    }
}
internal static class EffectValues
{
    /// <summary>
    /// Keys are stored with the "FHEpicShips" prefix; a missing effect reads as 0.
    /// </summary>
    internal static float Get(this Dictionary<string,float> values,string key)
    {return values.TryGetValue("FHEpicShips"+key,out var value)?value:0;}
}
/// <summary>
/// Static state written by Tick and read by VoyagerStatus and the Harmony patches; it covers only
/// the local player.
/// </summary>
internal static class PassengerBuffs
{
    internal static VoyagerLedger Ledger=new();
    internal static Dictionary<string,float> AboardValues=new();
    internal static float SwimReduction;
    internal static bool Fishing;
    const string Saved="SyroNia.EpicShips.Voyager";
    static Player? character;static ShipRuntime? boarded;static float boardedSince,next;
    /// <summary>
    /// On a player change, the saved ledger is reloaded, and a decode failure starts an empty one.
    /// Death wipes the ledger and the buffs. AboardValues refresh every frame, but granting,
    /// saving, status handling and swim range run once per unscaled second.
    /// </summary>
    internal static void Tick(Player player)
    {
        long now=DateTime.UtcNow.Ticks;
        if(character!=player){character=player;boarded=null;next=0;try{Ledger=player.m_customData.TryGetValue(Saved,out var raw)?VoyagerLedger.Decode(raw,now):new();}catch{Ledger=new();}}
        if(player.IsDead()){Ledger=new();player.m_customData.Remove(Saved);AboardValues.Clear();SwimReduction=0;return;}
        var aboard=ShipRuntime.Aboard(player);if(aboard!=boarded){boarded=aboard;boardedSince=Time.time;}
        AboardValues=aboard&&aboard.Active?aboard.Values:new();
        if(Time.unscaledTime<next)return;next=Time.unscaledTime+1;
        // Regeneration is granted only after 30 seconds of game time on the same active ship;
        // changing ship restarts the count.
        if(aboard&&aboard.Active&&Time.time-boardedSince>=30){Ledger.Grant("Health",AboardValues.Get("VoyagerHealth"),now);Ledger.Grant("Stamina",AboardValues.Get("VoyagerStamina"),now);Ledger.Grant("Eitr",AboardValues.Get("VoyagerEitr"),now);}
        player.m_customData[Saved]=Ledger.Encode();
        var seMan=player.GetSEMan();
        // Without its own icon, the status borrows Rested's icon.
        if(Ledger.Remaining(now)>0){var status=seMan.AddStatusEffect("EpicShips_Voyager".GetStableHashCode(),false) as VoyagerStatus;if(status&&!status.m_icon&&ObjectDB.instance.GetStatusEffect("Rested".GetStableHashCode()))status.m_icon=ObjectDB.instance.GetStatusEffect("Rested".GetStableHashCode()).m_icon;}
        else seMan.RemoveStatusEffect("EpicShips_Voyager".GetStableHashCode(),true);
        SwimReduction=0;
        foreach(var active in ShipRuntime.All)if(active&&active.Active)
        {var col=active.Ship.m_floatCollider;var point=col?col.bounds.ClosestPoint(player.transform.position):active.transform.position;
         // Takes the strongest ship within 10 m of the nearest point on its float collider. A
         // Reduce of 0.75 gives 25, which SwimmingEndurance turns into a 0.75 stamina factor.
         if(Vector3.Distance(player.transform.position,point)>10)continue;var values=active.Values;SwimReduction=Math.Max(SwimReduction,100f*(1f-Catalog.Reduce(values.Get("Swim"),values.Get("GemPeach"))));}
    }
    internal static float Voyager(string stat){return Ledger.Value(stat,DateTime.UtcNow.Ticks);}
}
public sealed class VoyagerStatus : StatusEffect
{
    /// <summary>
    /// Sets the effect's remaining time to the ledger's remaining value, floored at 0.001, so the
    /// buff lasts as long as the ledger.
    /// </summary>
    public override void UpdateStatusEffect(float dt){base.UpdateStatusEffect(dt);double value=PassengerBuffs.Ledger.Remaining(DateTime.UtcNow.Ticks);m_ttl=m_time+(float)Math.Max(.001,value);}
    public override bool IsDone(){return PassengerBuffs.Ledger.Remaining(DateTime.UtcNow.Ticks)<=0||base.IsDone();}
    /// <summary>
    /// Ledger values are percentages; 15 adds 0.15 to the multiplier.
    /// </summary>
    public override void ModifyHealthRegen(ref float regenMultiplier){regenMultiplier+=PassengerBuffs.Voyager("Health")/100f;}
    public override void ModifyStaminaRegen(ref float staminaRegen){staminaRegen+=PassengerBuffs.Voyager("Stamina")/100f;}
    public override void ModifyEitrRegen(ref float eitrRegen){eitrRegen+=PassengerBuffs.Voyager("Eitr")/100f;}
    public override string GetTooltipString()
    {return "Voyager\nHealth regeneration +"+PassengerBuffs.Voyager("Health").ToString("0.##")+"%\nStamina regeneration +"+PassengerBuffs.Voyager("Stamina").ToString("0.##")+"%\nEitr regeneration +"+PassengerBuffs.Voyager("Eitr").ToString("0.##")+"%\nBonuses expire independently, up to 10 minutes after leaving.";}
}
/// <summary>
/// Adds the aboard ship's GemQueen percentage to eitr regeneration, only for the local player's
/// SEMan.
/// </summary>
[HarmonyPatch(typeof(SEMan),"ModifyEitrRegen")]internal static class QueenRegeneration
{static void Postfix(SEMan __instance,ref float __0){if(Player.m_localPlayer&&Player.m_localPlayer.GetSEMan()==__instance)__0+=PassengerBuffs.AboardValues.Get("GemQueen")/100f;}}
[HarmonyPatch(typeof(SEMan),"ModifyStaminaRegen")]internal static class EikthyrRegeneration
{static void Postfix(SEMan __instance,ref float __0){if(Player.m_localPlayer&&Player.m_localPlayer.GetSEMan()==__instance)__0+=PassengerBuffs.AboardValues.Get("GemEikthyr")/100f;}}
[HarmonyPatch(typeof(SEMan),"ModifySwimStaminaUsage")]internal static class SwimmingEndurance
{static void Postfix(SEMan __instance,ref float staminaUse){if(Player.m_localPlayer&&Player.m_localPlayer.GetSEMan()==__instance)staminaUse*=1-PassengerBuffs.SwimReduction/100;}}
/// <summary>
/// Scales incoming element damage before the hit is applied. GemYagluth reduces fire, lightning
/// and, together with GemDarkBlue, frost.
/// </summary>
[HarmonyPatch(typeof(Character),"RPC_Damage")]internal static class PassengerProtection
{static void Prefix(Character __instance,HitData hit){
    if(__instance!=Player.m_localPlayer)return;var v=PassengerBuffs.AboardValues;
    hit.m_damage.m_poison*=Catalog.Reduce(v.Get("GemDarkGreen"));
    hit.m_damage.m_frost*=Catalog.Reduce(v.Get("GemDarkBlue"),v.Get("GemYagluth"));
    hit.m_damage.m_fire*=Catalog.Reduce(v.Get("GemYagluth"));hit.m_damage.m_lightning*=Catalog.Reduce(v.Get("GemYagluth"));}}
/// <summary>
/// Raises Fishing only while the local player's float updates. The finalizer restores the previous
/// value even if FixedUpdate throws.
/// </summary>
[HarmonyPatch(typeof(FishingFloat),"FixedUpdate")]internal static class FishingContext
{
    internal static readonly Func<FishingFloat,Character> Owner=AccessTools.MethodDelegate<Func<FishingFloat,Character>>(AccessTools.Method(typeof(FishingFloat),"GetOwner"));
    static void Prefix(FishingFloat __instance,out bool __state){__state=PassengerBuffs.Fishing;PassengerBuffs.Fishing=Owner(__instance)==Player.m_localPlayer;}
    static void Finalizer(bool __state){PassengerBuffs.Fishing=__state;}
}
/// <summary>
/// GemGrey reduces stamina only for use that happens while FishingContext has Fishing raised.
/// </summary>
[HarmonyPatch(typeof(Player),"UseStamina")]internal static class FishingStamina
{static void Prefix(Player __instance,ref float v){if(PassengerBuffs.Fishing&&__instance==Player.m_localPlayer)v*=Catalog.Reduce(PassengerBuffs.AboardValues.Get("GemGrey"));}}
/// <summary>
/// The prefix records the catch and the inventory count. A coroutine then waits up to 3 seconds for
/// the vanilla catch to land before rolling GemGolden's percentage chance for one extra copy.
/// </summary>
[HarmonyPatch(typeof(FishingFloat),"Catch")]internal static class FortunateCatch
{
    internal sealed class CatchState
    {
        internal Player Player=null!;internal ItemData Item=null!;internal int Before;internal float Chance;
    }
    static void Prefix(Fish fish,Character owner,out CatchState? __state)
    {
        __state=null;if(owner!=Player.m_localPlayer||!fish)return;
        var drop=fish.GetComponent<ItemDrop>();if(!drop&&fish.m_pickupItem)drop=fish.m_pickupItem.GetComponent<ItemDrop>();if(!drop)return;
        // Read the unstacked catch template before a vanilla stack change orphans the registered prefab.
        var item=drop.m_itemData.Clone();item.m_dropPrefab=drop.m_itemData.m_dropPrefab?drop.m_itemData.m_dropPrefab:ZNetScene.instance.GetPrefab(drop.gameObject.name.Replace("(Clone)",""));
        // If no prefab can be resolved, no bonus is attempted.
        if(!item.m_dropPrefab)return;
        var player=(Player)owner;__state=new(){Player=player,Item=item,Before=player.GetInventory().CountItems(item.m_shared.m_name),Chance=PassengerBuffs.AboardValues.Get("GemGolden")};
    }
    static void Postfix(CatchState? __state)
    {
        if(__state==null||__state.Chance<=0)return;
        EpicShipsPlugin.Instance.StartCoroutine(Add(__state));
    }
    static System.Collections.IEnumerator Add(CatchState capture)
    {
        float until=Time.unscaledTime+3;while(capture.Player&&capture.Player==Player.m_localPlayer&&capture.Player.GetInventory().CountItems(capture.Item.m_shared.m_name)<=capture.Before&&Time.unscaledTime<until)yield return null;
        // The roll fails when Random.value*100 is at least Chance, so a Chance of 25 rewards about
        // one catch in four.
        if(!capture.Player||capture.Player!=Player.m_localPlayer||capture.Player.GetInventory().CountItems(capture.Item.m_shared.m_name)<=capture.Before||UnityEngine.Random.value*100>=capture.Chance)yield break;
        // The bonus is the cloned template with stack 1. If the inventory refuses it, it drops
        // just above the player.
        var reward=capture.Item;reward.m_stack=1;if(!capture.Player.GetInventory().CanAddItem(reward)||!capture.Player.GetInventory().AddItem(reward))ItemDrop.DropItem(reward,1,capture.Player.transform.position+Vector3.up,Quaternion.identity);
    }
}
