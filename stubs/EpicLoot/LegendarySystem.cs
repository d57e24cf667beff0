// Stand-in for EpicLoot's unique legendaries: their definitions, the legendary/mythic config and the AllUniques registry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EpicLoot.LegendarySystem
{
    public class LegendaryInfo
    {
        public string ID;
        public string Name;
        public string Description;
        public List<string> Rarities = new List<string>();
        public LegendaryRequirements Requirements = new LegendaryRequirements();
        public List<GuaranteedMagicEffect> GuaranteedMagicEffects = new List<GuaranteedMagicEffect>();
        public int GuaranteedEffectCount;
        public float SelectionWeight = 1;
    }

    public class LegendaryRequirements
    {
        public List<string> AllowedItemNames = new List<string>();
        public List<string> AllowedSkillTypes = new List<string>();
        public List<string> ExcludedItemNames = new List<string>();
    }

    public class GuaranteedMagicEffect
    {
        public string Type;
    }

    public class LegendaryItemConfig
    {
        public List<LegendaryInfo> LegendaryItems = new List<LegendaryInfo>();
        public List<LegendaryInfo> MythicItems = new List<LegendaryInfo>();
    }

    public static class UniqueLegendaryHelper
    {
        public static event Action OnSetupLegendaryItemConfig;

        public static Dictionary<string, LegendaryInfo> AllUniques = new Dictionary<string, LegendaryInfo>();

        private static LegendaryItemConfig s_config;

        public static LegendaryItemConfig GetCFG()
        {
            return s_config;
        }

        public static void SetupLegendaryItems(LegendaryItemConfig config)
        {
            s_config = config;
            AllUniques.Clear();
            foreach (LegendaryInfo info in s_config.LegendaryItems.Concat(s_config.MythicItems))
            {
                AllUniques[info.ID] = info;
            }
            EpicLootPlugin.Log.LogInfo("Unique legendaries set up: " + s_config.LegendaryItems.Count + " legendary, " + s_config.MythicItems.Count + " mythic");
            OnSetupLegendaryItemConfig?.Invoke();
        }

        // Joins the legendary list.
        internal static void AddUnique(LegendaryInfo info)
        {
            s_config.LegendaryItems.Add(info);
            AllUniques[info.ID] = info;
        }

        // Legendary rolls from the legendary list, Mythic and Ancient from the mythic one, unless the unique names its rarities.
        internal static bool CanRollAt(LegendaryInfo info, ItemRarity rarity)
        {
            if (info.Rarities.Count > 0)
            {
                return info.Rarities.Contains(rarity.ToString());
            }
            List<LegendaryInfo> list = rarity == ItemRarity.Legendary ? s_config.LegendaryItems : s_config.MythicItems;
            return list.Any(i => i.ID == info.ID);
        }

        internal static bool AllowsItem(LegendaryInfo info, ItemDrop.ItemData item)
        {
            LegendaryRequirements req = info.Requirements;
            string name = item.m_shared.m_name;
            return !req.ExcludedItemNames.Contains(name) &&
                   MagicEffectDefinition.Allows(req.AllowedItemNames, name) &&
                   MagicEffectDefinition.Allows(req.AllowedSkillTypes, item.m_shared.m_skillType.ToString());
        }
    }
}
