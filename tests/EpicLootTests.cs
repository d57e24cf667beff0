// EpicLoot: the unique and its exclusions, the loot exclusion, Fights on Its Own, native throw and recall (jobs 11, 12, 13, 14).
using System.Linq;
using EpicLoot;
using EpicLoot.GatedItemType;
using EpicLoot.LegendarySystem;
using UnityEngine;
using VorpalBlade;
using Xunit;

namespace Tests
{
    public class EpicLootTests
    {
        // Each test starts in the one world, emptied.
        public EpicLootTests() => World.Fresh();

        /// <summary>
        /// One troll is spawned per distance, and the result is sorted by z so that the array lines
        /// up with the ascending distances passed in.
        /// </summary>
        private static Character[] Trolls(params int[] metres)
        {
            foreach (int m in metres) World.Run("spawn Troll 1 " + m);
            return Character.GetAllCharacters().Where(c => c.m_name == "$enemy_troll").OrderBy(c => c.transform.position.z).ToArray();
        }

        [Fact]
        public void UniqueIsRegisteredWeightedExcludedElsewhereAndRerolled()
        {
            Assert.Contains("Registered EpicLoot effect FreyrFightsOnItsOwn", World.LoadLog);
            Assert.Contains("Registered EpicLoot unique 'FreyrsVorpalSword'", World.LoadLog);
            // With this weight the unique is the one picked whenever a Freyr's is rolled.
            Assert.Equal(1000000f, UniqueLegendaryHelper.AllUniques["FreyrsVorpalSword"].SelectionWeight);
            // Every other unique excludes both of our sword names.
            Assert.All(UniqueLegendaryHelper.AllUniques.Values.Where(u => u.ID != "FreyrsVorpalSword"), u =>
                Assert.Superset(new[] { "$item_vorpalsword", "$item_freyrsvorpalsword" }.ToHashSet(), u.Requirements.ExcludedItemNames.ToHashSet()));

            MagicItem unique = World.ForgeFreyr().GetMagicItem();
            Assert.Equal("FreyrsVorpalSword", unique.LegendaryID);
            // The number of effects follows the configuration, and the first three are fixed.
            Assert.Equal(Plugin.LegendaryEffectCount.Value, unique.Effects.Count);
            Assert.Equal(new[] { "AddPoisonDamage", "AddFrostDamage", "FreyrFightsOnItsOwn" }, unique.Effects.Take(3).Select(e => e.EffectType));

            World.Run("vorpal_lock reset", "wait 2.5");
            MagicItem reverted = World.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "SwordVorpal" && i.IsMagic()).GetMagicItem();
            // The reverted sword stays legendary but no longer carries the unique's ID.
            Assert.Equal(ItemRarity.Legendary, reverted.Rarity);
            Assert.Null(reverted.LegendaryID);
        }

        [Fact]
        public void FreyrsFamilyIsStruckFromLootPools()
        {
            ItemTypeInfo swords = GatedItemTypeHelper.GatedConfig.ItemInfo.Single(i => i.Type == "Swords");
            // Only SwordNiedhogg is left under fader for swords.
            Assert.Equal(new[] { "SwordNiedhogg" }, swords.ItemsByBoss["fader"]);
            Assert.Superset(new[] { "SwordFreyrsVorpal" }.Concat(Variants.PrefabNames).ToHashSet(), swords.IgnoredItems.ToHashSet());
            Assert.DoesNotContain("SwordFreyrsVorpal", GatedItemTypeHelper.ItemsPerType["Swords"]);
        }

        [Fact]
        public void ThrownUniqueStrikesTheEnemiesWithinItsRadius()
        {
            World.ForgeFreyr();
            World.Run("equip SwordFreyrsVorpal");
            Character[] trolls = Trolls(6, 8, 8, 13);
            World.Run("attack secondary", "wait 1");
            // 263.7 + 40.5 = 304.2, so the troll at 6 m drops to 695.8, the two at 8 m take 45%
            // (136.89) and drop to 863.11, and the one at 13 m is outside the radius.
            float thrown = 263.7f + 40.5f;
            Assert.Equal(new[] { 1000f - thrown, 1000f - thrown * 0.45f, 1000f - thrown * 0.45f, 1000f }, trolls.Select(t => t.GetHealth()), new Close());
            Assert.Contains(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "fx_eikthyr_stomp(Clone)");
            // After the throw the sword is back in the inventory.
            Assert.NotNull(World.Item("SwordFreyrsVorpal"));
        }

        [Fact]
        public void OurSwordsAreThrownAndComeBackOtherWeaponsAreNot()
        {
            World.Run("vorpal_give 1", "spawn SwordSilver", "equip SwordVorpal");
            Character troll = Trolls(6).Single();
            World.Run("attack secondary", "wait 1");
            // 112.5 is the level 1 total that vorpal_swords lists for SwordVorpal.
            Assert.Equal(1000f - 112.5f, troll.GetHealth());
            Assert.NotNull(World.Item("SwordVorpal"));

            Assert.Contains("The swing hits nothing.", World.Run("equip SwordSilver", "attack secondary", "wait 1"));
            Assert.Equal(1000f - 112.5f, troll.GetHealth());
            // A SwordSilver is not thrown, so it stays equipped and the troll's health is
            // unchanged.
            Assert.True(World.Item("SwordSilver").m_equipped);

            // A bag filled while it flies: the sword lies where it hit instead of vanishing.
            for (int i = 0; i < 30; i++) World.Run("spawn SwordSilver");
            // SwordVorpal, the first SwordSilver and these 30 make 32 items; the throw frees the
            // sword's slot, and the spawn during the flight takes it.
            World.Run("equip SwordVorpal", "attack secondary", "spawn SwordSilver", "wait 1");
            Assert.Contains(Resources.FindObjectsOfTypeAll<ItemDrop>(), d => d.name == "SwordVorpal(Clone)");
        }

        /// <summary>
        /// Floats are compared with a tolerance of 0.01; the constant hash code keeps near-equal
        /// values matching even in hash-based comparisons.
        /// </summary>
        private class Close : System.Collections.Generic.IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => Mathf.Abs(a - b) < 0.01f;

            public int GetHashCode(float f) => 0;
        }
    }
}
