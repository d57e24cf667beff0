// Stand-in for EpicLoot's magic items: rarities, effect types, the MagicItem stored on an item's custom data, and the effect definitions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EpicLoot
{
    public enum ItemRarity
    {
        Magic,
        Rare,
        Epic,
        Legendary,
        Mythic,
        Ancient
    }

    public static class MagicEffectType
    {
        public const string Throwable = "Throwable";
        public const string RecallWeapon = "RecallWeapon";
        public const string AddPoisonDamage = "AddPoisonDamage";
        public const string AddFrostDamage = "AddFrostDamage";
        public const string AddFireDamage = "AddFireDamage";
        public const string AddLightningDamage = "AddLightningDamage";
        public const string ModifyDamage = "ModifyDamage";
        public const string ModifyBlockPower = "ModifyBlockPower";
        public const string ModifyDurability = "ModifyDurability";
        public const string ModifyAttackSpeed = "ModifyAttackSpeed";
    }

    public class MagicItemEffect
    {
        public string EffectType;
        public float EffectValue;
    }

    public class MagicItem
    {
        public ItemRarity Rarity;
        public List<MagicItemEffect> Effects = new List<MagicItemEffect>();
        public string LegendaryID;
        public string DisplayName;
        public int SocketCount;
        public List<string> Sockets = new List<string>();

        public bool HasEffect(string effectType)
        {
            return Effects != null && Effects.Any(e => e != null && e.EffectType == effectType);
        }

        public float GetTotalEffectValue(string effectType)
        {
            return Effects == null ? 0f : Effects.Where(e => e != null && e.EffectType == effectType).Sum(e => e.EffectValue);
        }
    }

    public static class ItemDataExtensions
    {
        // The key the real mod's item component saves under, so saved items keep their enchant.
        internal const string CustomDataKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";

        public static bool IsMagic(this ItemDrop.ItemData itemData)
        {
            return itemData.GetMagicItem() != null;
        }

        public static bool IsMagic(this ItemDrop.ItemData itemData, out MagicItem magicItem)
        {
            magicItem = itemData.GetMagicItem();
            return magicItem != null;
        }

        // A fresh copy on every call: changes only stick once the caller saves them back.
        public static MagicItem GetMagicItem(this ItemDrop.ItemData itemData)
        {
            if (itemData?.m_customData == null || !itemData.m_customData.TryGetValue(CustomDataKey, out string json) || string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                MagicItem magicItem = JsonSerializer.Deserialize<MagicItem>(json, EpicLootJson.Options);
                if (magicItem == null)
                {
                    return null;
                }
                magicItem.Effects = magicItem.Effects ?? new List<MagicItemEffect>();
                magicItem.Sockets = magicItem.Sockets ?? new List<string>();
                return magicItem;
            }
            catch (JsonException e)
            {
                EpicLootPlugin.Log.LogWarning("Unreadable magic item data on " + itemData.m_shared?.m_name + ": " + e.Message);
                return null;
            }
        }

        public static bool HasMagicEffect(this ItemDrop.ItemData itemData, string effectType)
        {
            MagicItem magicItem = itemData.GetMagicItem();
            return magicItem != null && magicItem.HasEffect(effectType);
        }

        // Saving null takes the enchant off.
        public static void SaveMagicItem(this ItemDrop.ItemData itemData, MagicItem magicItem)
        {
            if (itemData == null)
            {
                return;
            }
            itemData.m_customData = itemData.m_customData ?? new Dictionary<string, string>();
            if (magicItem == null)
            {
                itemData.m_customData.Remove(CustomDataKey);
                return;
            }
            itemData.m_customData[CustomDataKey] = JsonSerializer.Serialize(magicItem, EpicLootJson.Options);
        }
    }

    // One JSON setup for everything: the data classes use public fields, and enums travel as their names.
    internal static class EpicLootJson
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() }
        };
    }

    // What a magic effect is, as registered through API.AddMagicEffect.
    internal class MagicEffectDefinition
    {
        public string Type;
        public string DisplayText;
        public string Description;
        public float SelectionWeight = 1f;
        public bool CanBeAugmented;
        public bool CanBeDisenchanted;
        public bool CanBeRunified;
        public EffectRequirements Requirements = new EffectRequirements();
        public Dictionary<string, ValueRange> ValuesPerRarity = new Dictionary<string, ValueRange>();

        internal class EffectRequirements
        {
            public List<string> AllowedItemTypes;
            public List<string> AllowedItemNames;
            public List<string> AllowedSkillTypes;
            public List<string> AllowedRarities;
        }

        internal class ValueRange
        {
            public float MinValue;
            public float MaxValue;
            public float Increment;
        }

        // Every requirement list that is given must name the item (or the rarity).
        public bool AllowsItem(ItemDrop.ItemData item, ItemRarity rarity)
        {
            EffectRequirements req = Requirements;
            if (req == null)
            {
                return true;
            }
            return Allows(req.AllowedItemNames, item.m_shared.m_name) &&
                   Allows(req.AllowedItemTypes, item.m_shared.m_itemType.ToString()) &&
                   Allows(req.AllowedSkillTypes, item.m_shared.m_skillType.ToString()) &&
                   Allows(req.AllowedRarities, rarity.ToString());
        }

        public ValueRange GetValues(ItemRarity rarity)
        {
            if (ValuesPerRarity == null)
            {
                return null;
            }
            return ValuesPerRarity.FirstOrDefault(kv => string.Equals(kv.Key, rarity.ToString(), StringComparison.OrdinalIgnoreCase)).Value;
        }

        internal static bool Allows(List<string> allowed, string value)
        {
            return allowed == null || allowed.Count == 0 || allowed.Any(a => string.Equals(a, value, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal static class MagicEffectRegistry
    {
        internal static readonly Dictionary<string, MagicEffectDefinition> Effects = new Dictionary<string, MagicEffectDefinition>();

        internal static MagicEffectDefinition Get(string type)
        {
            return type != null && Effects.TryGetValue(type, out MagicEffectDefinition def) ? def : null;
        }
    }
}
