// Crafting, upgrading, discovery and forging (jobs 4, 5, 9), and the cost, amount and station rules they rest on.
using System.Linq;
using VorpalBlade;
using Xunit;

namespace Tests
{
    public class CraftingTests
    {
        // Each test starts in the one world, emptied.
        public CraftingTests() => World.Fresh();

        /// <summary>
        /// The recipe is looked up on every use, so it sees the recipes that Costs.RebuildRecipes
        /// replaces; Single throws if the name is missing or appears twice.
        /// </summary>
        private static Recipe VorpalRecipe => ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_SwordVorpal");

        /// <summary>
        /// Stacks are listed in inventory order, so the assertions check both the contents and
        /// their order.
        /// </summary>
        private static string[] Stock() => World.Player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack).ToArray();

        [Fact]
        public void CraftAndUpgradeTakeTheConfiguredCostsAtTheirStations()
        {
            // Guck 9 is one short of the 10 the craft needs.
            World.Run("spawn SwordSilver", "spawn Silver 20", "spawn Guck 9", "spawn FreezeGland 5", "station forge 3");
            Assert.Contains("Missing requirements", World.Run("craft SwordVorpal"));
            // A refused craft takes nothing.
            Assert.Equal(new[] { "SwordSilver x1", "Silver x20", "Guck x9", "FreezeGland x5" }, Stock());

            World.Run("spawn Guck 1", "craft SwordVorpal");
            // All four materials, the SwordSilver included, are consumed by the craft.
            Assert.Equal(new[] { "SwordVorpal x1" }, Stock());
            World.Run("spawn BlackMetal 20", "spawn Guck 10", "spawn Eitr 15", "spawn Silver 10", "upgrade SwordVorpal");
            Assert.Equal(2, World.Item("SwordVorpal").m_quality);
            // Level 2 took the BlackMetal 20 and Guck 10, which leaves Eitr and Silver for level
            // 3.
            Assert.Equal(new[] { "SwordVorpal x1", "Eitr x15", "Silver x10" }, Stock());
            Assert.Contains("Requires Galdr table level 1", World.Run("upgrade SwordVorpal"));
            string listed = World.Run("station piece_magetable 1", "recipes");
            // At the Galdr table only the upgrade recipe is listed, not the base craft, which
            // needs the forge.
            Assert.Contains("upgrade SwordVorpal L2->L3 (Recipe_SwordVorpal_Upgrade_piece_magetable)", listed);
            Assert.DoesNotContain("(Recipe_SwordVorpal)", listed);
            World.Run("upgrade SwordVorpal");
            Assert.Equal(3, World.Item("SwordVorpal").m_quality);
            // Level 3 consumed the Eitr 15 and the Silver 10.
            Assert.Equal(new[] { "SwordVorpal x1" }, Stock());

            // A full inventory (27 swords are 27 slots) refuses the craft and keeps its materials.
            Assert.Contains("Your inventory is full", World.Run("vorpal_mats 1", "spawn SwordCheat 27", "station forge 3", "craft SwordVorpal"));
            Assert.Equal((1, 20), (World.Count("SwordSilver"), World.Count("Silver")));
        }

        [Fact]
        public void BadCostEntryIsWarnedAndSkipped()
        {
            // The setting is restored in the finally block so that later tests in the shared world
            // see the default costs.
            string before = Plugin.CraftCost.Value;
            Plugin.CraftCost.Value = "SwordSilver:1, Silver:x, Guck:10,";
            try
            {
                Assert.Contains("Ignoring bad cost entry 'Silver:x'", World.Capture(Costs.RebuildRecipes));
                // Entries with an amount of 0 remain in the recipe for other levels, so only the
                // positive amounts are compared.
                Assert.Equal(new[] { "SwordSilver", "Guck" }, VorpalRecipe.m_resources.Where(r => r.m_amount > 0).Select(r => r.m_resItem.name));
                // A zero amount, a missing amount, a negative amount and an extra colon are all
                // dropped, which leaves nothing.
                Assert.Empty(Costs.Parse("A:0, B, C:-1, D:1:2"));
                // A repeated name is summed: 5 + 3 = 8.
                Assert.Equal(8, Costs.Parse("Iron:5, Wood:2, Iron:3")["Iron"]);
            }
            finally
            {
                Plugin.CraftCost.Value = before;
                Costs.RebuildRecipes();
            }
        }

        // Each quality asks its own table amount and station level; other recipes keep the game's per-level amounts and levels.
        [Fact]
        public void AmountsAndStationsFollowTheQuality()
        {
            Piece.Requirement guck = VorpalRecipe.m_resources.Single(r => r.m_resItem.name == "Guck");
            Piece.Requirement silver = VorpalRecipe.m_resources.Single(r => r.m_resItem.name == "Silver");
            // GetAmount takes the quality: Guck costs 10 for the craft and for level 2, and 0 for
            // level 3 and for a quality beyond the table.
            Assert.Equal(new[] { 10, 10, 0, 0 }, Enumerable.Range(1, 4).Select(guck.GetAmount));
            Assert.Equal(new[] { 20, 0, 10 }, Enumerable.Range(1, 3).Select(silver.GetAmount));
            Recipe silverSword = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_SwordSilver");
            Assert.Equal(20, silverSword.m_resources[0].GetAmount(2));

            Assert.Equal(new[] { "forge", "forge", "piece_magetable" }, Enumerable.Range(1, 3).Select(q => VorpalRecipe.GetRequiredStation(q).name));
            // The forge is needed at level 3 for qualities 1 and 2, and the Galdr table at level 1
            // for quality 3.
            Assert.Equal(new[] { 3, 3, 1 }, Enumerable.Range(1, 3).Select(VorpalRecipe.GetRequiredStationLevel));
            Recipe extra = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_SwordVorpal_Upgrade_piece_magetable");
            Assert.Equal(1, extra.GetRequiredStationLevel(1));
            Assert.Equal("piece_magetable", extra.GetRequiredStation(1).name);
            Recipe freyr = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_SwordFreyrsVorpal");
            // The Freyr's recipe keeps the game's rule of one more station level per quality: 3,
            // 4, 5, 6.
            Assert.Equal(new[] { 3, 4, 5, 6 }, Enumerable.Range(1, 4).Select(freyr.GetRequiredStationLevel));
        }

        [Fact]
        public void RecipesAreDiscoveredByAnyDiscoverByMaterial()
        {
            // A second player, apart from World.Player, starts with no known recipes; it is
            // destroyed in the finally block so the shared world doesn't keep it.
            Player other = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<Player>();
            try
            {
                // Silver is part of the cost but doesn't discover the recipe.
                other.Pickup("Silver", 1, 1);
                Assert.False(other.IsRecipeKnown("$item_vorpalsword"));
                // FreezeGland alone unlocks both the Vorpal and the Freyr's recipe.
                other.Pickup("FreezeGland", 1, 1);
                Assert.True(other.IsRecipeKnown("$item_vorpalsword"));
                Assert.True(other.IsRecipeKnown("$item_freyrsvorpalsword"));
            }
            finally
            {
                UnityEngine.Object.Destroy(other.gameObject);
            }
        }

        [Fact]
        public void ForgingConsumesTheChosenEnchantedSwordAndCarriesItsData()
        {
            // Two level 3 swords, only one of them enchanted; "wait 1" gives the forge time to
            // finish, which, as the refusal test shows, runs through a server reservation.
            World.Run("vorpal_give 3", "vorpal_give 3", "enchant SwordVorpal Legendary", "vorpal_mats freyr", "spawn Guck", "station blackforge 3",
                "craft SwordFreyrsVorpal", "wait 1");
            ItemDrop.ItemData freyr = World.Item("SwordFreyrsVorpal");
            Assert.Equal(1, World.Count("SwordVorpal"));
            // The SwordVorpal left over is the plain one, so the enchanted sword was the one
            // consumed.
            Assert.Empty(World.Item("SwordVorpal").m_customData);
            Assert.Equal(new[] { "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent", OnlyOne.SerialData }, freyr.m_customData.Keys);
            // Guck is no part of the forge cost, so the spawned Guck stays.
            Assert.Equal(new[] { "SwordVorpal x1", "Guck x1", "SwordFreyrsVorpal x1" }, Stock());
        }

        [Fact]
        public void ForgingIsRefusedWithoutAnEnchantedSourceOfTheLevel()
        {
            // The enchanted sword is level 2 and the level 3 sword is plain, so neither qualifies
            // as the source.
            World.Run("vorpal_give 2", "enchant SwordVorpal Legendary", "vorpal_give 3", "vorpal_mats freyr", "spawn Guck", "station blackforge 3");
            Assert.Equal(2, World.Player.GetInventory().GetAllItems().First(i => i.m_customData.Count > 0).m_quality);
            // A SwordVorpal is held, yet the recipe is marked as missing materials because none
            // qualifies.
            Assert.Contains("craft SwordFreyrsVorpal (Recipe_SwordFreyrsVorpal): SwordVorpal x1, FlametalNew x15, Eitr x10, Upgrader6Weapon x1 [missing materials]", World.Run("recipes"));
            string output = World.Run("craft SwordFreyrsVorpal", "wait 1");
            Assert.Contains("Needs a level 3 Vorpal Sword", output);
            // The server cancels the reservation it made for the forge.
            Assert.Matches("Server: reservation \\w+ cancelled", output);
            Assert.Null(World.Item("SwordFreyrsVorpal"));
            // Both swords are kept.
            Assert.Equal(2, World.Count("SwordVorpal"));
        }
    }
}
