using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace VorpalBlade
{
    /// <summary>
    /// The gem versions of Freyr's Vorpal Sword, one for each of vanilla's Nidhogg gem versions:
    /// Freyr's stats, their own names and glow, and a recipe built from the matching vanilla one.
    /// </summary>
    internal static class Variants
    {
        internal class Gem
        {
            public string Suffix;
            // The colour word the config texts put before "-gem".
            public string Color;
            // The matching vanilla gem version's name.
            public string Label;
            public string DefaultExtraCost;
            public Color DefaultGlow;
            // Bound by Plugin.Awake; null until then.
            public ConfigEntry<string> ExtraCost;
            public ConfigEntry<Color> GlowColor;

            public string Prefab => Plugin.FreyrPrefab + Suffix;
            public int Hash => Prefab.GetStableHashCode();
            public string VanillaPrefab => NidhoggPrefab + "_" + Suffix;
            public string NameToken => Plugin.FreyrNameToken + "_" + Suffix.ToLowerInvariant();
            public string DescToken => NameToken + "_desc";
        }

        private const string NidhoggPrefab = "SwordNiedhogg";

        internal static readonly Gem[] Gems =
        {
            new Gem { Suffix = "Blood", Color = "red", Label = "Nidhogg the Bleeding", DefaultExtraCost = "Eitr:10", DefaultGlow = new Color(1f, 0.15f, 0.1f, 1f) },
            new Gem { Suffix = "Lightning", Color = "blue", Label = "Nidhogg the Thundering", DefaultExtraCost = "Eitr:10", DefaultGlow = new Color(0.3f, 0.6f, 1f, 1f) },
            new Gem { Suffix = "Nature", Color = "green", Label = "Nidhogg the Primal", DefaultExtraCost = "Eitr:10", DefaultGlow = new Color(0.4f, 1f, 0.2f, 1f) }
        };

        internal static readonly string[] PrefabNames = Gems.Select(g => g.Prefab).ToArray();

        // Freyr's stats, under the gem version's own name and description.
        private static void ApplyStats(ItemDrop.ItemData.SharedData s, Gem gem)
        {
            Plugin.ApplyFreyrStats(s);
            s.m_name = gem.NameToken;
            s.m_description = gem.DescToken;
        }

        internal static void AddItems(SE_Vorpal se)
        {
            foreach (Gem gem in Gems)
            {
                var cfg = new ItemConfig();
                cfg.Name = gem.NameToken;
                cfg.Description = gem.DescToken;
                cfg.CraftingStation = Plugin.FreyrStation.Value;
                cfg.RepairStation = Plugin.FreyrStation.Value;
                cfg.MinStationLevel = Plugin.FreyrStationLevel.Value;
                // The same placeholder as the two swords; RebuildRecipes sets the real materials.
                cfg.Requirements = new RequirementConfig[] { new RequirementConfig(Plugin.BasePrefab, 1) };
                var item = new CustomItem(gem.Prefab, Plugin.BasePrefab, cfg);
                var shared = item.ItemDrop.m_itemData.m_shared;
                ApplyStats(shared, gem);
                Plugin.SetupCommon(shared, se);
                BladeSplit.Prepare(item.ItemPrefab);
                ItemManager.Instance.AddItem(item);
                Diag.Log("Added " + gem.Prefab + ": " + Diag.StatsAt(shared, 1) + " ... " + Diag.StatsAt(shared, Plugin.FreyrMaxQuality));
            }
        }

        internal static Dictionary<string, string> Translations()
        {
            var texts = new Dictionary<string, string>();
            foreach (Gem gem in Gems)
            {
                texts[gem.NameToken.TrimStart('$')] = Plugin.FreyrName + " (" + gem.Suffix + ")";
                texts[gem.DescToken.TrimStart('$')] = Plugin.FreyrDesc + " Set with the " + gem.Color + " gem of " + gem.Label + ".";
            }
            return texts;
        }

        // After a config sync: the gem versions in ObjectDB get the synced stats as well.
        internal static void ReapplyStats()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            foreach (Gem gem in Gems)
            {
                ItemDrop drop = db.GetItemPrefab(gem.Prefab)?.GetComponent<ItemDrop>();
                if (drop != null) ApplyStats(drop.m_itemData.m_shared, gem);
            }
        }

        // Each gem version takes its vanilla counterpart's station, level and materials, with
        // Freyr's sword in place of Nidhogg, plus the gem's extra cost; upgrades cost FreyrUpgradeCost
        // per level.
        internal static void RebuildRecipes()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            foreach (Gem gem in Gems)
            {
                Recipe recipe = db.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == gem.Prefab);
                Recipe vanilla = db.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == gem.VanillaPrefab);
                if (recipe == null || vanilla == null)
                {
                    Plugin.Log.LogWarning($"[Vorpal] Recipe for {gem.Prefab} or vanilla {gem.VanillaPrefab} not found in ObjectDB.");
                    continue;
                }
                recipe.m_craftingStation = vanilla.m_craftingStation;
                recipe.m_repairStation = vanilla.m_repairStation != null ? vanilla.m_repairStation : vanilla.m_craftingStation;
                recipe.m_minStationLevel = vanilla.m_minStationLevel;

                var craft = new Dictionary<string, int>();
                foreach (Piece.Requirement req in vanilla.m_resources.Where(r => r.m_resItem != null))
                {
                    string name = req.m_resItem.name == NidhoggPrefab ? Plugin.FreyrPrefab : req.m_resItem.name;
                    craft[name] = (craft.TryGetValue(name, out int have) ? have : 0) + req.m_amount;
                }
                foreach (var kv in Costs.Parse(gem.ExtraCost.Value))
                    craft[kv.Key] = (craft.TryGetValue(kv.Key, out int have) ? have : 0) + kv.Value;
                recipe.m_resources = Costs.Merge(db, craft, Costs.Parse(Plugin.FreyrUpgradeCost.Value), Plugin.FreyrPrefab);
            }
        }
    }
}
