// Stand-in for EpicLoot's public API: versions, registering magic effects and unique legendaries from JSON, and effect values on a weapon.
using System;
using System.Text.Json;
using EpicLoot.LegendarySystem;

namespace EpicLoot
{
    public static class API
    {
        public static event Action<string> OnError;

        public static string GetApiVersion()
        {
            return "0.3.0";
        }

        public static string GetPluginVersion()
        {
            return EpicLootPlugin.Version;
        }

        // Returns the effect's Type as its key; a second registration of a Type replaces the first.
        public static string AddMagicEffect(string json)
        {
            MagicEffectDefinition def = Parse<MagicEffectDefinition>(json, "magic effect");
            if (def == null)
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(def.Type))
            {
                return Error("Magic effect has no Type: " + json);
            }
            MagicEffectRegistry.Effects[def.Type] = def;
            return def.Type;
        }

        // type is the config list the unique joins: "Legendary" or "Mythic".
        public static string AddLegendaryItem(string type, string json)
        {
            bool mythic = string.Equals(type, "Mythic", StringComparison.OrdinalIgnoreCase);
            if (!mythic && !string.Equals(type, "Legendary", StringComparison.OrdinalIgnoreCase))
            {
                return Error("Unknown legendary type '" + type + "' (expected Legendary or Mythic)");
            }
            LegendaryInfo info = Parse<LegendaryInfo>(json, "legendary item");
            if (info == null)
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(info.ID))
            {
                return Error("Legendary item has no ID: " + json);
            }
            UniqueLegendaryHelper.AddUnique(info, mythic);
            return info.ID;
        }

        public static string GetLegendaryInfoJson(string legendaryId)
        {
            if (legendaryId == null || !UniqueLegendaryHelper.AllUniques.TryGetValue(legendaryId, out LegendaryInfo info) || info == null)
            {
                return null;
            }
            return JsonSerializer.Serialize(info, EpicLootJson.Options);
        }

        public static float GetTotalActiveMagicEffectValueForWeapon(Player player, ItemDrop.ItemData item, string effectType, float scale = 1f)
        {
            MagicItem magicItem = item?.GetMagicItem();
            return magicItem == null ? 0f : magicItem.GetTotalEffectValue(effectType) * scale;
        }

        private static T Parse<T>(string json, string what) where T : class
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                Error("Empty JSON for a " + what);
                return null;
            }
            try
            {
                T value = JsonSerializer.Deserialize<T>(json, EpicLootJson.Options);
                if (value == null)
                {
                    Error("JSON for a " + what + " is null: " + json);
                }
                return value;
            }
            catch (Exception e) when (e is JsonException || e is NotSupportedException || e is InvalidOperationException)
            {
                Error("Invalid JSON for a " + what + " (" + e.Message + "): " + json);
                return null;
            }
        }

        // Reports the problem to the log and to the subscribers, and gives the caller its null.
        private static string Error(string message)
        {
            EpicLootPlugin.Log.LogError("API: " + message);
            OnError?.Invoke(message);
            return null;
        }
    }
}
