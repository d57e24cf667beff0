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
        public List<string> AllowedItemTypes = new List<string>();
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
            s_config = config ?? new LegendaryItemConfig();
            s_config.LegendaryItems = s_config.LegendaryItems ?? new List<LegendaryInfo>();
            s_config.MythicItems = s_config.MythicItems ?? new List<LegendaryInfo>();
            AllUniques.Clear();
            foreach (LegendaryInfo info in s_config.LegendaryItems.Concat(s_config.MythicItems))
            {
                if (info != null && !string.IsNullOrEmpty(info.ID))
                {
                    AllUniques[info.ID] = info;
                }
            }
            EpicLootPlugin.Log.LogInfo("Unique legendaries set up: " + s_config.LegendaryItems.Count + " legendary, " + s_config.MythicItems.Count + " mythic");
            OnSetupLegendaryItemConfig?.Invoke();
        }

        // A unique with the same ID is replaced, in whichever list it was.
        internal static void AddUnique(LegendaryInfo info, bool mythic)
        {
            s_config = s_config ?? new LegendaryItemConfig();
            s_config.LegendaryItems.RemoveAll(i => i?.ID == info.ID);
            s_config.MythicItems.RemoveAll(i => i?.ID == info.ID);
            (mythic ? s_config.MythicItems : s_config.LegendaryItems).Add(info);
            AllUniques[info.ID] = info;
        }

        // Legendary rolls from the legendary list, Mythic and Ancient from the mythic one, unless the unique names its rarities.
        internal static bool CanRollAt(LegendaryInfo info, ItemRarity rarity)
        {
            if (info.Rarities != null && info.Rarities.Count > 0)
            {
                return info.Rarities.Any(r => string.Equals(r, rarity.ToString(), StringComparison.OrdinalIgnoreCase));
            }
            if (s_config == null)
            {
                return false;
            }
            List<LegendaryInfo> list = rarity == ItemRarity.Legendary ? s_config.LegendaryItems : rarity >= ItemRarity.Mythic ? s_config.MythicItems : null;
            return list != null && list.Any(i => i?.ID == info.ID);
        }

        internal static bool AllowsItem(LegendaryInfo info, ItemDrop.ItemData item)
        {
            LegendaryRequirements req = info.Requirements;
            if (req == null)
            {
                return true;
            }
            string name = item.m_shared.m_name;
            bool excluded = req.ExcludedItemNames != null && req.ExcludedItemNames.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return !excluded &&
                   MagicEffectDefinition.Allows(req.AllowedItemNames, name) &&
                   MagicEffectDefinition.Allows(req.AllowedItemTypes, item.m_shared.m_itemType.ToString()) &&
                   MagicEffectDefinition.Allows(req.AllowedSkillTypes, item.m_shared.m_skillType.ToString());
        }
    }
}
