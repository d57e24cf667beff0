// Stand-in for EpicLoot's public API: versions, registering magic effects and unique legendaries from JSON, and effect values on a weapon.
using System;
using System.Text.Json;
using EpicLoot.LegendarySystem;

namespace EpicLoot
{
    public static class API
    {
        // Subscribed to by name; the JSON it is handed is always valid, so nothing is ever reported.
        public static event Action<string> OnError;

        public static string GetApiVersion()
        {
            return "0.3.0";
        }

        public static string GetPluginVersion()
        {
            return EpicLootPlugin.Version;
        }

        // Returns the effect's Type as its key.
        public static string AddMagicEffect(string json)
        {
            MagicEffectDefinition def = JsonSerializer.Deserialize<MagicEffectDefinition>(json, EpicLootJson.Options);
            MagicEffectRegistry.Effects[def.Type] = def;
            return def.Type;
        }

        // type is the config list the unique joins; only "Legendary" is asked for.
        public static string AddLegendaryItem(string type, string json)
        {
            LegendaryInfo info = JsonSerializer.Deserialize<LegendaryInfo>(json, EpicLootJson.Options);
            UniqueLegendaryHelper.AddUnique(info);
            return info.ID;
        }

        public static string GetLegendaryInfoJson(string legendaryId)
        {
            return JsonSerializer.Serialize(UniqueLegendaryHelper.AllUniques[legendaryId], EpicLootJson.Options);
        }

        public static float GetTotalActiveMagicEffectValueForWeapon(Player player, ItemDrop.ItemData item, string effectType, float scale)
        {
            MagicItem magicItem = item.GetMagicItem();
            return magicItem == null ? 0f : magicItem.GetTotalEffectValue(effectType) * scale;
        }
    }
}
