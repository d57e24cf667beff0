/*
 * Wires the optional EpicLoot support together: Init is the single entry point, and every EpicLoot
 * call before the guarded helpers goes through reflection on types found by name. Init checks the
 * config flag and finds EpicLoot.API. It then registers the splash effect and adds the unique from
 * LegendaryJson. Next it stores the UniqueLegendaryHelper type in _helper and subscribes
 * ApplyExclusions to the helper's event. Last it runs throw, splash and only-one setup, each
 * behind its own try. Active turns true only when Init reaches its end; forging code checks it
 * before calling AfterForge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace VorpalBlade
{
    // EpicLoot support. Optional: the EpicLoot API is reached through reflection where possible, and each
    // EpicLoot-dependent step sits in its own method marked NoInlining, so a missing/incompatible EpicLoot
    // can never make the plugin fail to load.
    //
    // What it sets up:
    //  * A unique "FreyrsVorpalSword" legendary that guarantees poison, frost and "FreyrFightsOnItsOwn";
    //    with native throwing off it also guarantees EpicLoot's "Throwable" and "RecallWeapon".
    //  * "FreyrFightsOnItsOwn" (FightsOnItsOwn): an impact splash that hits other enemies.
    //  * Excludes both swords from every other unique's loot pool (ApplyExclusions below).
    internal static class EpicLootIntegration
    {
        public const string EpicLootGuid = "randyknapp.mods.epicloot";
        /// <summary>
        /// Must stay identical in LegendaryJson, in the GetLegendaryInfoJson query and in the IdOf
        /// comparison inside ApplyExclusions, or Freyr's entry would be excluded instead of
        /// weighted.
        /// </summary>
        public const string LegendaryId = "FreyrsVorpalSword";
        public const string LegendaryNameToken = "$mod_freyrsvorpal_l_freyrsvorpalsword";
        public const string LegendaryDescToken = "$mod_freyrsvorpal_l_freyrsvorpalsword_desc";

        /// <summary>
        /// Stays false after the early returns for a missing AddLegendaryItem or a rejected
        /// legendary, and after any exception in Init, even though the effect may already be
        /// registered.
        /// </summary>
        internal static bool Active; // EpicLoot found, integration set up

        /// <summary>
        /// ApplyExclusions returns at once while this is null, so it must be assigned before that
        /// handler can run.
        /// </summary>
        private static Type _helper; // EpicLoot.LegendarySystem.UniqueLegendaryHelper (dynamic)

        /// <summary>
        /// Config values are read at each call, so the JSON reflects the settings at Init time.
        /// Example: with LegendaryEffectCount 3 and native throw on, it yields
        /// GuaranteedEffectCount:3 and three guaranteed effects; with native throw off, the same
        /// list has five entries.
        /// </summary>
        private static string LegendaryJson()
        {
            // GuaranteedMagicEffects forces Poison/Frost/Fights-on-its-own onto every roll. When the player
            // set NativeThrow.Enabled = false, EpicLoot's "Throwable" and "RecallWeapon" are guaranteed too.
            return "{\"ID\":\"" + LegendaryId + "\"," +
                   "\"Name\":\"" + LegendaryNameToken + "\"," +
                   "\"Description\":\"" + LegendaryDescToken + "\"," +
                   "\"Rarities\":[\"Legendary\",\"Mythic\",\"Ancient\"]," +
                   "\"Requirements\":{\"AllowedItemNames\":[\"$item_freyrsvorpalsword\"]}," +
                   $"\"GuaranteedEffectCount\":{Plugin.LegendaryEffectCount.Value}," +
                   "\"GuaranteedMagicEffects\":[" +
                   "{\"Type\":\"AddPoisonDamage\"},{\"Type\":\"AddFrostDamage\"},{\"Type\":\"FreyrFightsOnItsOwn\"}" +
                   (Plugin.NativeThrowEnabled.Value ? "" : ",{\"Type\":\"Throwable\"},{\"Type\":\"RecallWeapon\"}") +
                   "]}";
        }

        // Selection weight given to Freyr's unique entry.
        internal const float FreyrSelectionWeight = 1000000f;

        // Entry point from Plugin.Awake. Never throws.
        internal static void Init(Harmony harmony)
        {
            if (!Plugin.EpicLootEnabled.Value)
            {
                Diag.Log("EpicLoot integration disabled in config.");
                return;
            }
            // Returns null when no loaded assembly defines the type, so nothing below touches
            // EpicLoot when it is absent.
            Type api = AccessTools.TypeByName("EpicLoot.API");
            if (api == null)
            {
                Diag.Log("EpicLoot not installed: integration skipped (sword works normally).");
                return;
            }
            try
            {
                // A missing method gives null through ?., which prints as empty text in the log
                // line below.
                object apiVer = AccessTools.Method(api, "GetApiVersion")?.Invoke(null, null);
                object mod = AccessTools.Method(api, "GetPluginVersion")?.Invoke(null, null);
                Plugin.Log.LogInfo($"[Vorpal] EpicLoot {mod} detected (API v{apiVer}).");

                // add_OnError is the event's add accessor; invoking it with the delegate
                // subscribes the logging handler, and the pattern match skips this when the event
                // is absent.
                if (AccessTools.Method(api, "add_OnError") is MethodInfo onErr)
                    onErr.Invoke(null, new object[] { (Action<string>)(msg => Plugin.Log.LogWarning("[Vorpal] EpicLoot API error: " + msg)) });

                // Runs before AddLegendaryItem, so FreyrFightsOnItsOwn, named in the legendary's
                // guaranteed list, is already registered when that JSON is submitted.
                RegisterOwnEffects();

                // Matched by exact parameter types (string, string); the first argument passed
                // below is the type name "Legendary".
                MethodInfo addLegendary = AccessTools.Method(api, "AddLegendaryItem", new[] { typeof(string), typeof(string) });
                if (addLegendary == null)
                {
                    Plugin.Log.LogWarning("[Vorpal] EpicLoot API has no AddLegendaryItem; Freyr's Sword not registered.");
                    return;
                }
                string legJson = LegendaryJson();
                object id = addLegendary.Invoke(null, new object[] { "Legendary", legJson });
                // A null return is treated as EpicLoot refusing the JSON, which is logged in full
                // for inspection.
                if (id == null)
                {
                    Plugin.Log.LogWarning("[Vorpal] EpicLoot rejected the Freyr's Sword legendary. JSON: " + legJson);
                    return;
                }
                Diag.Log($"Registered EpicLoot unique '{LegendaryId}' (key {id}). JSON: {legJson}");

                // Ask EpicLoot what it now thinks of our unique.
                object info = AccessTools.Method(api, "GetLegendaryInfoJson")?.Invoke(null, new object[] { LegendaryId });
                Diag.Log("EpicLoot reports Freyr's Sword as: " + (info ?? "null"));

                Type helper = AccessTools.TypeByName("EpicLoot.LegendarySystem.UniqueLegendaryHelper");
                if (helper == null)
                {
                    Plugin.Log.LogWarning("[Vorpal] UniqueLegendaryHelper not found; Freyr's Sword may not be forced.");
                }
                else
                {
                    _helper = helper;
                    EventInfo evt = helper.GetEvent("OnSetupLegendaryItemConfig");
                    // The event is static, so the target is null; each later config setup reruns
                    // ApplyExclusions on the fresh data.
                    if (evt != null) evt.AddEventHandler(null, (Action)ApplyExclusions);
                    else Plugin.Log.LogWarning("[Vorpal] EpicLoot has no OnSetupLegendaryItemConfig; exclusions apply once now and not after a config reload.");
                    // Covers a config that EpicLoot loaded before the subscription above; repeated
                    // runs add nothing twice thanks to the Contains check.
                    ApplyExclusions();
                }

                // Mirrors LegendaryJson: with native throw on, EpicLoot's Throwable and Recall are
                // not guaranteed, so the mod's own throw must be set up.
                if (Plugin.NativeThrowEnabled.Value)
                    InitNativeThrow(harmony);
                else
                    Diag.Log("Native throw disabled in config (the unique gets EpicLoot's Throwable + Recall instead).");

                // Each remaining step catches its own exceptions, so a failure here still lets
                // InitOnlyOne run and Active be set.
                InitFightsOnItsOwn(harmony);

                InitOnlyOne(harmony);

                Active = true;
            }
            catch (Exception e)
            {
                // Reflection invocation failures surface here as well, leaving Active false.
                Plugin.Log.LogError("[Vorpal] EpicLoot integration failed (sword still works): " + e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitNativeThrow(Harmony harmony)
        {
            // Failure is logged and swallowed so Init continues with the next step.
            try { NativeThrow.Init(harmony); }
            catch (Exception e) { Plugin.Log.LogError("[Vorpal] Native throw setup failed (swords still work, just not throwable): " + e); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterOwnEffects()
        {
            try { FightsOnItsOwn.RegisterEffect(); }
            catch (Exception e) { Plugin.Log.LogError("[Vorpal] Registering 'Fights on Its Own' failed: " + e); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitFightsOnItsOwn(Harmony harmony)
        {
            try { FightsOnItsOwn.Init(harmony); }
            catch (Exception e) { Plugin.Log.LogError("[Vorpal] 'Fights on Its Own' setup failed: " + e); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitOnlyOne(Harmony harmony)
        {
            try { OnlyOneEpicLoot.Init(harmony); }
            catch (Exception e) { Plugin.Log.LogError("[Vorpal] Keeping Freyr's Vorpal Sword out of EpicLoot loot failed: " + e); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AfterForge(ItemDrop.ItemData created)
        {
            // Only the message is logged, as a warning, so a failed re-roll never interrupts the
            // forge postfix.
            try { OnlyOneEpicLoot.AfterForge(created); }
            catch (Exception e) { Plugin.Log.LogWarning("[Vorpal] EpicLoot re-roll after forging failed: " + e.Message); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AfterRevert(ItemDrop.ItemData vorpal)
        {
            try { OnlyOneEpicLoot.AfterRevert(vorpal); }
            catch (Exception e) { Plugin.Log.LogWarning("[Vorpal] EpicLoot re-roll after reverting failed: " + e.Message); }
        }

        private static string IdOf(object legendaryInfo)
        {
            // Any failure reading the field returns null, which never equals LegendaryId, so such
            // entries are treated as other uniques.
            try { return Traverse.Create(legendaryInfo).Field<string>("ID").Value; }
            catch { return null; }
        }

        // Keeps our two swords out of every other unique by adding them to its ExcludedItemNames, and
        // gives Freyr's own unique entry its selection weight. Runs at OnSetupLegendaryItemConfig and,
        // on an already-loaded config, once right away.
        private static void ApplyExclusions()
        {
            try
            {
                if (_helper == null) return;

                string[] ourNames = new[] { "$item_vorpalsword", "$item_freyrsvorpalsword" };

                // The config may be null; the AllUniques registry is read when EpicLoot has one.
                object cfg = AccessTools.Method(_helper, "GetCFG")?.Invoke(null, null);
                // Up to three sources: the config's LegendaryItems and MythicItems lists, and the
                // values of the AllUniques dictionary.
                var lists = new List<IEnumerable>();
                if (cfg != null)
                    foreach (string n in new[] { "LegendaryItems", "MythicItems" })
                        if (Traverse.Create(cfg).Field(n).GetValue() is IEnumerable list) lists.Add(list);
                if (AccessTools.Field(_helper, "AllUniques")?.GetValue(null) is IDictionary all)
                    lists.Add(all.Values);

                // The same entry can be reached from both the config and AllUniques; Add returning
                // false skips the second visit.
                var seen = new HashSet<object>();
                int excluded = 0, weighted = 0;
                foreach (IEnumerable list in lists)
                {
                    foreach (object info in list)
                    {
                        if (info == null || !seen.Add(info)) continue;
                        Traverse t = Traverse.Create(info);
                        // Freyr's own entry only gets its weight and is never given exclusions,
                        // since it must still allow Freyr's sword.
                        if (IdOf(info) == LegendaryId) { t.Field("SelectionWeight").SetValue(FreyrSelectionWeight); weighted++; continue; }
                        object req = t.Field("Requirements").GetValue();
                        if (req == null)
                        {
                            // When Requirements is null, a fresh instance of the field's declared
                            // type is created and attached so exclusions have a place to live.
                            Type rt = AccessTools.Field(info.GetType(), "Requirements")?.FieldType;
                            if (rt == null) continue;
                            req = Activator.CreateInstance(rt);
                            t.Field("Requirements").SetValue(req);
                        }
                        Traverse rq = Traverse.Create(req).Field("ExcludedItemNames");
                        // A null or non-List<string> value is replaced by a new list, which then
                        // receives both names.
                        if (!(rq.GetValue() is List<string> ex))
                        {
                            ex = new List<string>();
                            rq.SetValue(ex);
                        }
                        // Counts an entry only when at least one name was newly added. Example: a
                        // second run over the same config finds both names present, so excluded
                        // stays 0.
                        bool added = false;
                        foreach (string n in ourNames)
                            if (!ex.Contains(n))
                            {
                                ex.Add(n);
                                added = true;
                            }
                        if (added) excluded++;
                    }
                }
                Diag.Log($"EpicLoot: our swords excluded from {excluded} other unique(s)/set piece(s); " +
                         $"Freyr's Sword weight {FreyrSelectionWeight} on {weighted} entr{(weighted == 1 ? "y" : "ies")}");
            }
            catch (Exception e)
            {
                // An exception stops the pass partway; entries already edited keep their changes.
                Plugin.Log.LogWarning("[Vorpal] EpicLoot exclusions failed: " + e);
            }
        }
    }
}
