// Stand-in for EpicLoot's magic items: rarities, effect types, the MagicItem stored on an item's custom data, and the effect definitions.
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
            return Effects.Any(e => e.EffectType == effectType);
        }

        public float GetTotalEffectValue(string effectType)
        {
            return Effects.Where(e => e.EffectType == effectType).Sum(e => e.EffectValue);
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
            return itemData.m_customData.TryGetValue(CustomDataKey, out string json) ? JsonSerializer.Deserialize<MagicItem>(json, EpicLootJson.Options) : null;
        }

        public static bool HasMagicEffect(this ItemDrop.ItemData itemData, string effectType)
        {
            MagicItem magicItem = itemData.GetMagicItem();
            return magicItem != null && magicItem.HasEffect(effectType);
        }

        public static void SaveMagicItem(this ItemDrop.ItemData itemData, MagicItem magicItem)
        {
            itemData.m_customData[CustomDataKey] = JsonSerializer.Serialize(magicItem, EpicLootJson.Options);
        }
    }

    // One JSON setup for everything: the data classes use public fields, and enums travel as their names.
    internal static class EpicLootJson
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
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
            return Allows(req.AllowedItemNames, item.m_shared.m_name) &&
                   Allows(req.AllowedItemTypes, item.m_shared.m_itemType.ToString()) &&
                   Allows(req.AllowedRarities, rarity.ToString());
        }

        // Lists left out of the JSON are null; a unique's empty lists allow everything too.
        internal static bool Allows(List<string> allowed, string value)
        {
            return allowed == null || allowed.Count == 0 || allowed.Contains(value);
        }
    }

    internal static class MagicEffectRegistry
    {
        internal static readonly Dictionary<string, MagicEffectDefinition> Effects = new Dictionary<string, MagicEffectDefinition>();
    }
}
