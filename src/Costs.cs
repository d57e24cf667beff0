/*
 * Builds the Vorpal Sword and Freyr's Vorpal Sword recipes from config cost strings and applies
 * them to the game's ObjectDB. It also patches the game so amounts, stations and station levels
 * per quality come from that config. RebuildRecipes clears the station cache, then rewrites the
 * Vorpal recipes from a per-quality table, then builds the Freyr recipe by merging its craft and
 * upgrade specs, then hands off to the gem variants and diagnostics. Every requirement given to a
 * Vorpal recipe is remembered in a set, so the GetAmount postfix changes only those and reads
 * their amount for a quality from the same table. RebuildVorpal must therefore run before those
 * overrides take effect. Discovery of any of the mod's recipes is decided by a configured list of
 * materials instead of the recipe's own ingredients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace VorpalBlade
{
    /// <summary>
    /// The crafting table. One row per material: {craft, L2, L3} amounts, read from config.
    /// Every Vorpal Sword recipe gets the same material list; the amount a requirement asks
    /// for at a given quality comes from this table. Stations and station levels per
    /// quality also come from config.
    /// </summary>
    internal static class Costs
    {
        /// <summary>
        /// Marks the extra upgrade-only Vorpal recipes by name: ExtraRecipeName builds such a name
        /// from a station and IsExtraRecipe checks for it.
        /// </summary>
        private const string ExtraRecipePrefix = "Recipe_SwordVorpal_Upgrade_";

        /// <summary>
        /// Material prefab name to amounts indexed by quality, with index 0 unused. BuildTable
        /// replaces the whole dictionary, and TryGetAmount reads it.
        /// </summary>
        private static Dictionary<string, int[]> _table = new Dictionary<string, int[]>();
        /// <summary>
        /// Requirements created for Vorpal recipes by RebuildVorpal; only members of this set get
        /// their amount replaced by RequirementAmountPatch. It is cleared and refilled on every
        /// rebuild.
        /// </summary>
        private static readonly HashSet<Piece.Requirement> OurRequirements = new HashSet<Piece.Requirement>();
        /// <summary>
        /// Station prefab name to its CraftingStation component. RebuildRecipes clears it, and
        /// CachedStation looks up a null entry again.
        /// </summary>
        private static readonly Dictionary<string, CraftingStation> StationCache = new Dictionary<string, CraftingStation>();

        /// <summary>Parses "Prefab:amount, Prefab:amount"; repeated prefabs add up.</summary>
        internal static Dictionary<string, int> Parse(string spec)
        {
            var result = new Dictionary<string, int>();
            if (string.IsNullOrWhiteSpace(spec)) return result;

            // Entries are split on commas, then on a colon; an entry without exactly one colon, or
            // with a non-integer or non-positive amount, is logged and skipped. Example: "Iron:5,
            // Iron:3, Wood" gives Iron 8 and a warning for Wood.
            foreach (string entry in spec.Split(','))
            {
                string[] parts = entry.Split(':');
                if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out int amount) || amount <= 0)
                {
                    Plugin.Log.LogWarning($"[Vorpal] Ignoring bad cost entry '{entry.Trim()}' (want Prefab:amount)");
                    continue;
                }
                string prefab = parts[0].Trim();
                result[prefab] = result.TryGetValue(prefab, out int existing) ? existing + amount : amount;
            }
            return result;
        }

        /// <summary>
        /// Index q-1 holds the spec for quality q: craft, then L2, then L3.
        /// </summary>
        private static string[] VorpalSpecs() =>
            new[] { Plugin.CraftCost.Value, Plugin.Upgrade2Cost.Value, Plugin.Upgrade3Cost.Value };

        internal static string SpecFor(int quality)
        {
            // A quality at or below the Vorpal maximum is clamped up to 1, so 0 or a negative
            // number reads the craft spec; anything above the maximum reads the Freyr craft cost.
            // With a maximum of 3, SpecFor(4) returns FreyrCost.
            if (quality <= Plugin.VorpalMaxQuality) return VorpalSpecs()[Math.Max(1, Math.Min(Plugin.VorpalMaxQuality, quality)) - 1];
            return Plugin.FreyrCost.Value;
        }

        /// <summary>
        /// Every prefab named in any cost spec: the Vorpal levels, the Freyr craft and upgrade
        /// costs, and each gem's extra cost, where a missing one counts as empty. Names are
        /// deduplicated.
        /// </summary>
        internal static IEnumerable<string> AllItemNames() =>
            VorpalSpecs()
                .Concat(new[] { Plugin.FreyrCost.Value, Plugin.FreyrUpgradeCost.Value })
                .Concat(Variants.Gems.Select(g => g.ExtraCost?.Value ?? ""))
                .SelectMany(s => Parse(s).Keys)
                .Distinct();

        /// <summary>
        /// Only qualities 2 and 3 have their own station settings; every other quality, including
        /// 0, 1 and anything above 3, uses the base craft station.
        /// </summary>
        internal static string StationFor(int quality)
        {
            switch (quality)
            {
                case 2: return Plugin.Upgrade2Station.Value.Trim();
                case 3: return Plugin.Upgrade3Station.Value.Trim();
                default: return Plugin.Station.Value.Trim();
            }
        }

        internal static IEnumerable<string> AllStationNames() =>
            Enumerable.Range(1, Plugin.VorpalMaxQuality).Select(StationFor)
                .Concat(new[] { Plugin.FreyrStation.Value.Trim() })
                .Distinct();

        /// <summary>
        /// Upgrade stations for qualities 2 up to the maximum that differ from the craft station
        /// and resolve to a real station prefab. With a maximum of 3 this checks qualities 2 and 3.
        /// </summary>
        internal static IEnumerable<string> ExtraUpgradeStations() =>
            Enumerable.Range(2, Plugin.VorpalMaxQuality - 1).Select(StationFor).Distinct()
                .Where(s => s != StationFor(1) && CachedStation(s) != null);

        internal static bool IsExtraRecipe(Recipe r) => r != null && r.name.StartsWith(ExtraRecipePrefix);

        internal static string ExtraRecipeName(string station) => ExtraRecipePrefix + station;

        internal static CraftingStation CachedStation(string prefabName)
        {
            // A null or empty name returns null without touching the cache.
            if (string.IsNullOrEmpty(prefabName)) return null;

            // A cached null, or a Unity object that has since been destroyed, is looked up again
            // through Jotunn's PrefabManager. A prefab with no CraftingStation component is stored
            // as null.
            if (!StationCache.TryGetValue(prefabName, out CraftingStation station) || station == null)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
                station = StationCache[prefabName] = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            }
            return station;
        }

        /// <summary>
        /// Matches the base recipe and the extra upgrade recipes alike, since they make the same
        /// item; IsExtraRecipe tells them apart.
        /// </summary>
        internal static bool IsVorpalRecipe(Recipe r) => r != null && r.m_item != null && r.m_item.name == "SwordVorpal";

        internal static bool IsFreyrRecipe(Recipe r) => r != null && r.m_item != null && r.m_item.name == "SwordFreyrsVorpal";

        internal static bool IsOurRecipe(Recipe r) => r != null && r.m_item != null && Diag.IsOurPrefabName(r.m_item.name);

        /// <summary>
        /// Same quality mapping as StationFor: qualities 2 and 3 have their own settings, and any
        /// other quality uses the craft level.
        /// </summary>
        internal static int StationLevelFor(int quality)
        {
            switch (quality)
            {
                case 2: return Plugin.Upgrade2StationLevel.Value;
                case 3: return Plugin.Upgrade3StationLevel.Value;
                default: return Plugin.CraftStationLevel.Value;
            }
        }

        private static void BuildTable()
        {
            // Filled in a local dictionary and swapped in at the end, so readers of _table never
            // see a half-built table. Each row has VorpalMaxQuality + 1 slots, and a material
            // missing from a level keeps 0 there. Craft "Iron:5" with L2 "Iron:2, Silver:4" gives
            // Iron {0,5,2,0} and Silver {0,0,4,0}.
            var table = new Dictionary<string, int[]>();
            string[] specs = VorpalSpecs();
            for (int q = 1; q <= Plugin.VorpalMaxQuality; q++)
            {
                foreach (var kv in Parse(specs[q - 1]))
                {
                    if (!table.TryGetValue(kv.Key, out int[] row))
                        table[kv.Key] = row = new int[Plugin.VorpalMaxQuality + 1];
                    row[q] = kv.Value;
                }
            }
            _table = table;
        }

        internal static Piece.Requirement Req(ObjectDB db, string prefab, int amount, int perLevel, bool recover)
        {
            // A name that is not an ItemDrop prefab in the database yields null, and callers drop
            // those entries.
            ItemDrop item = db.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            if (item == null)
            {
                Plugin.Log.LogWarning($"[Vorpal] Cost item '{prefab}' not found in ObjectDB - skipped.");
                return null;
            }

            // A prefab whose name starts with "Upgrader" becomes an upgrader resource with no
            // per-level amount and no recovery, whatever the caller passed.
            bool upgrader = prefab.StartsWith("Upgrader");
            return new Piece.Requirement
            {
                m_resItem = item,
                m_amount = amount,
                m_amountPerLevel = upgrader ? 0 : perLevel,
                m_recover = recover && !upgrader,
                m_upgraderResource = upgrader
            };
        }

        /// <summary>
        /// Names from both specs are merged. Craft "SwordVorpal:1, A:5" with upgrade "A:2" yields
        /// SwordVorpal x1 with no per-level cost and no recovery, plus A x5 and 2 more per level. A
        /// name found only in the upgrade spec needs 0 to craft. The consumed sword is never scaled
        /// per level nor recovered.
        /// </summary>
        internal static Piece.Requirement[] Merge(ObjectDB db, Dictionary<string, int> craft, Dictionary<string, int> perLevel, string consumed) =>
            craft.Keys.Concat(perLevel.Keys).Distinct()
                .Select(n => Req(db, n,
                    craft.TryGetValue(n, out int amount) ? amount : 0,
                    n == consumed ? 0 : perLevel.TryGetValue(n, out int extra) ? extra : 0,
                    n != consumed))
                .Where(q => q != null)
                .ToArray();

        internal static void RebuildRecipes()
        {
            // The cache is emptied first so every station is looked up fresh for this rebuild. The
            // diagnostic dump runs last so it sees the final recipes.
            StationCache.Clear();
            RebuildVorpal();
            RebuildFreyr();
            Variants.RebuildRecipes();
            LogVanillaReference();
            Diag.DumpRecipes();
        }

        private static void RebuildVorpal()
        {
            try
            {
                // The table is rebuilt even when ObjectDB is not ready yet, so TryGetAmount never
                // works from stale specs.
                BuildTable();
                ObjectDB db = ObjectDB.instance;
                if (db == null) return;

                List<Recipe> recipes = db.m_recipes.Where(IsVorpalRecipe).ToList();
                if (recipes.Count == 0)
                {
                    Plugin.Log.LogWarning("[Vorpal] No Vorpal Sword recipes found in ObjectDB.");
                    return;
                }

                // Cleared once before the loop, so the set holds the requirements of every Vorpal
                // recipe from this pass.
                OurRequirements.Clear();
                foreach (Recipe recipe in recipes)
                {
                    bool isBase = !IsExtraRecipe(recipe);
                    // The base recipe takes the configured craft station. An extra recipe keeps
                    // its current station and resolves it again by name; "?" for a missing station
                    // will not resolve and only logs a warning.
                    string stationName = isBase ? StationFor(1) : recipe.m_craftingStation != null ? recipe.m_craftingStation.name : "?";
                    CraftingStation station = CachedStation(stationName);
                    if (station != null)
                    {
                        recipe.m_craftingStation = station;
                        // Repairs go to the craft station when it resolves, otherwise to the
                        // recipe's own station.
                        recipe.m_repairStation = CachedStation(StationFor(1)) ?? station;
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"[Vorpal] Station '{stationName}' for {recipe.name} not found.");
                    }

                    // Extra recipes only upgrade and ask for level 1 here; StationLevelPatch
                    // supplies the level each quality really needs.
                    recipe.m_minStationLevel = isBase ? Plugin.CraftStationLevel.Value : 1;
                    recipe.m_noCraftOnlyUpgrade = !isBase;

                    var requirements = new List<Piece.Requirement>();
                    foreach (var row in _table)
                    {
                        // Every Vorpal recipe gets its own requirement instances for the whole
                        // table. m_amount is the craft amount and m_amountPerLevel is the largest
                        // upgrade amount, so Iron {0,5,2,0} gives 5 and 2; the amount for a given
                        // quality comes from TryGetAmount. SwordSilver is never recovered.
                        Piece.Requirement req = Req(db, row.Key, row.Value[1], row.Value.Skip(2).Max(), row.Key != "SwordSilver");
                        if (req == null) continue;
                        requirements.Add(req);
                        OurRequirements.Add(req);
                    }
                    recipe.m_resources = requirements.ToArray();
                }

                Diag.Log("Vorpal cost table: " +
                         string.Join("; ", _table.Select(kv => $"{kv.Key} craft {kv.Value[1]} / L2 {kv.Value[2]} / L3 {kv.Value[3]}")) +
                         $". Benches: craft {StationFor(1)} {StationLevelFor(1)}, L2 {StationFor(2)} {StationLevelFor(2)}, L3 {StationFor(3)} {StationLevelFor(3)}");
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so RebuildRecipes still goes on to the Freyr
                // recipe and the variants.
                Plugin.Log.LogError($"[Vorpal] RebuildVorpal failed: {e}");
            }
        }

        private static void RebuildFreyr()
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null) return;

                // Only the first matching recipe is changed.
                Recipe recipe = db.m_recipes.FirstOrDefault(IsFreyrRecipe);
                if (recipe == null)
                {
                    Plugin.Log.LogWarning("[Vorpal] Freyr's Vorpal Sword recipe not found in ObjectDB.");
                    return;
                }

                CraftingStation station = CachedStation(Plugin.FreyrStation.Value.Trim());
                if (station != null)
                {
                    recipe.m_craftingStation = station;
                    recipe.m_repairStation = station;
                }
                else
                {
                    Plugin.Log.LogWarning($"[Vorpal] Freyr station '{Plugin.FreyrStation.Value}' not found.");
                }
                recipe.m_minStationLevel = Plugin.FreyrStationLevel.Value;

                Dictionary<string, int> craft = Parse(Plugin.FreyrCost.Value);
                Dictionary<string, int> perLevel = Parse(Plugin.FreyrUpgradeCost.Value);
                // SwordVorpal is passed as the consumed item, so the sword is neither scaled per
                // level nor recovered.
                recipe.m_resources = Merge(db, craft, perLevel, "SwordVorpal");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Vorpal] RebuildFreyr failed: {e}");
            }
        }

        private static void LogVanillaReference()
        {
            // Writes only when verbose diagnostics are on; it logs vanilla sword recipes for
            // comparison and changes nothing.
            if (!Diag.On || ObjectDB.instance == null) return;

            foreach (Recipe recipe in ObjectDB.instance.m_recipes.Where(r => r != null && r.m_item != null &&
                         (r.m_item.name.StartsWith("SwordNiedhogg") || r.m_item.name.StartsWith("SwordDyrnwyn") ||
                          r.m_item.name.StartsWith("SwordMistwalker") || r.m_item.name == "SwordSilver")))
            {
                var shared = recipe.m_item.m_itemData.m_shared;
                Diag.Log($"Vanilla reference: {recipe.name} -> {recipe.m_item.name} (\"{shared.m_name}\", maxQ {shared.m_maxQuality}) " +
                         $"at '{recipe.m_craftingStation?.name}' level {recipe.m_minStationLevel}, upgradeOnly={recipe.m_noCraftOnlyUpgrade}, oneIngredient={recipe.m_requireOnlyOneIngredient}, needs: " +
                         string.Join(", ", recipe.m_resources.Select(q =>
                             $"{q.m_resItem?.name} x{q.m_amount} (+{q.m_amountPerLevel}/lvl, recover {q.m_recover}{(q.m_upgraderResource ? ", upgrader" : "")})")) +
                         ". Stats: " + Diag.StatsAt(shared, 1) + " ... " + Diag.StatsAt(shared, shared.m_maxQuality));
            }
        }

        internal static bool TryGetAmount(Piece.Requirement req, int quality, out int amount)
        {
            amount = 0;
            // Returns false, leaving the game's amount, for requirements not created by
            // RebuildVorpal or whose material is not in the table.
            if (!OurRequirements.Contains(req) || req.m_resItem == null) return false;
            if (!_table.TryGetValue(req.m_resItem.name, out int[] row)) return false;

            // A quality out of range still returns true with 0. With Iron {0,5,2,0}, quality 2
            // gives 2, while quality 3 and quality 4 both give 0.
            amount = quality >= 1 && quality <= Plugin.VorpalMaxQuality ? row[quality] : 0;
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class DiscoveryPatch
    {
        // Our recipes are discovered as soon as any of the configured materials is known.
        static bool Prefix(Player __instance, Recipe recipe, bool discover, ref bool __result)
        {
            // Other recipes, and calls that don't ask for discovery, run the original method
            // unchanged.
            if (!discover || !Costs.IsOurRecipe(recipe)) return true;

            // From here the original method is skipped, so __result must always be set; it stays
            // false when ObjectDB is missing or no listed material is known.
            __result = false;
            ObjectDB db = ObjectDB.instance;
            if (db == null) return false;

            // DiscoverBy is a comma-separated list of prefab names; names that don't resolve to an
            // ItemDrop are skipped.
            foreach (string drop in Plugin.DiscoverBy.Value.Split(','))
            {
                ItemDrop item = db.GetItemPrefab(drop.Trim())?.GetComponent<ItemDrop>();
                if (item == null || !__instance.IsMaterialKnown(item.m_itemData.m_shared.m_name)) continue;

                __result = true;
                // The first known material decides the result. A log line is written only for the
                // local player and only while the recipe is not yet known.
                if (__instance != Player.m_localPlayer || __instance.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name)) break;
                Diag.Log($"Discovered {recipe.name} because '{drop.Trim()}' is known");
                break;
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
    internal static class RequirementAmountPatch
    {
        private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            // The game's value is kept unless TryGetAmount recognises the requirement.
            if (Costs.TryGetAmount(__instance, qualityLevel, out int amount)) __result = amount;
        }
    }

    [HarmonyPatch(typeof(Recipe), "GetRequiredStation")]
    internal static class StationPatch
    {
        private static void Postfix(Recipe __instance, int quality, ref CraftingStation __result)
        {
            if (!Costs.IsVorpalRecipe(__instance)) { return; }
            // At quality 1 or below the recipe's own station is used, which for an extra recipe is
            // its upgrade station.
            if (quality <= 1) { __result = __instance.m_craftingStation; return; }
            CraftingStation station = Costs.CachedStation(Costs.StationFor(quality));
            // The base recipe's own station still wins over a mis-named config - set to a name
            // no bench uses to switch that level off.
            if (station != null) __result = station;
        }
    }

    [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
    internal static class StationLevelPatch
    {
        private static void Postfix(Recipe __instance, int quality, ref int __result)
        {
            if (!Costs.IsVorpalRecipe(__instance)) { return; }
            // The upgrade-only extra recipes need just level 1 at their base quality.
            if (quality <= 1 && Costs.IsExtraRecipe(__instance))
            {
                __result = 1;
                return;
            }
            // Every other quality uses the configured level, raised to at least 1; quality 1 of
            // the base recipe reads CraftStationLevel.
            __result = Math.Max(1, Costs.StationLevelFor(quality));
        }
    }
}
