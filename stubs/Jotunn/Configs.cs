// Stand-in for Jotunn's item, recipe and requirement configs and the configuration manager's entry attributes.
using System.Linq;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        internal Piece.Requirement GetRequirement() => new Piece.Requirement
        {
            m_resItem = Managers.PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>(),
            m_amount = Amount,
            m_amountPerLevel = AmountPerLevel,
            m_recover = Recover,
            m_upgraderResource = Item != null && Item.StartsWith("Upgrader")
        };
    }

    public class RecipeConfig
    {
        public string Name;
        public string Item;
        public string CraftingStation;
        public string RepairStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        private static CraftingStation Station(string name) =>
            string.IsNullOrEmpty(name) ? null : Managers.PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();

        // Names are looked up once the game's prefabs exist.
        internal Recipe GetRecipe()
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = Name ?? "Recipe_" + Item;
            recipe.m_item = Managers.PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
            recipe.m_craftingStation = Station(CraftingStation);
            recipe.m_repairStation = Station(RepairStation) ?? recipe.m_craftingStation;
            recipe.m_minStationLevel = MinStationLevel;
            // Requirements whose item prefab can't be found yet are silently dropped in this stub;
            // Jotunn instead keeps mock references that it resolves once the game's prefabs are
            // loaded.
            recipe.m_resources = Requirements.Select(r => r.GetRequirement()).Where(r => r.m_resItem != null).ToArray();
            return recipe;
        }
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public string RepairStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        internal void Apply(ItemDrop.ItemData.SharedData shared)
        {
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
        }

        internal RecipeConfig GetRecipeConfig(string item) => new RecipeConfig
        {
            Item = item,
            CraftingStation = CraftingStation,
            RepairStation = RepairStation,
            MinStationLevel = MinStationLevel,
            Requirements = Requirements
        };
    }
}

// The configuration manager reads these from an entry's tags; Jotunn syncs the admin-only ones.
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
