// Stand-in for Jotunn's entities: custom items, recipes and status effects, console commands and translations.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab;
        public ItemDrop ItemDrop;
        public CustomRecipe Recipe;

        // A clone of the base prefab, renamed, with the config's name, description and recipe.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            itemConfig.Apply(ItemDrop.m_itemData.m_shared);
            Recipe = new CustomRecipe(itemConfig.GetRecipeConfig(name));
        }
    }

    public class CustomRecipe
    {
        public RecipeConfig Config;
        public Recipe Recipe;

        public CustomRecipe(RecipeConfig config)
        {
            Config = config;
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect;

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        public abstract void Run(string[] args);
    }

    public class CustomLocalization
    {
        // The game runs in English here, so English words go straight into its localization.
        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            if (language != "English") return;
            foreach (var pair in translations) Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }
}
