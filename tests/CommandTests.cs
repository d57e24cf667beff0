// The test console commands (jobs 15, 16, 17, 19; vorpal_lock is with "there is only one").
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test feeds console commands to World.Run and checks the text they print together with
    /// the inventory they leave behind.
    /// </summary>
    public class CommandTests
    {
        // Each test starts in the one world, emptied.
        public CommandTests() => World.Fresh();

        [Fact]
        public void GiveHandsOutSwordsByLevelOrGem()
        {
            // A given Freyr's is a duplicate and may already have reverted, so the console's word counts.
            string output = World.Run("vorpal_give 2", "vorpal_give freyr", "vorpal_give Blood", "vorpal_give nonsense");
            // "freyr" and the capitalised "Blood" are both accepted, so gem names match regardless
            // of case.
            Assert.Contains("Gave SwordVorpal L2.\n", output);
            Assert.Contains("Gave SwordFreyrsVorpal L1.\n", output);
            Assert.Contains("Gave SwordFreyrsVorpalBlood L1.\n", output);
            // Only three swords arrive, because "nonsense" gives nothing and prints the usage line
            // instead.
            Assert.Equal(3, World.Player.GetInventory().GetAllItems().Count);
            Assert.Contains("Usage: vorpal_give [1|2|3|freyr|blood|lightning|nature]", output);
        }

        [Fact]
        public void MatsGivesTheLevelsCostButNoSword()
        {
            // Only "vorpal_mats gem" is rejected here; "1" and "freyr" both hand out their
            // materials.
            Assert.Contains("Usage: vorpal_mats", World.Run("vorpal_mats 1", "vorpal_mats freyr", "vorpal_mats gem"));
            // The first four stacks are the level 1 craft cost, and the last three are the Freyr's
            // forge cost without its SwordVorpal source.
            Assert.Equal(new[] { "SwordSilver x1", "Silver x20", "Guck x10", "FreezeGland x5", "FlametalNew x15", "Eitr x10", "Upgrader6Weapon x1" },
                World.Player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack));
            // A full bag takes no black metal: the command says so instead of "Gave materials".
            for (int i = 0; i < 25; i++) World.Player.GetInventory().AddItem("SwordSilver", 1, 1, 0, 0L, "", false, false);
            Assert.Contains("Some materials (2) could not be given", World.Run("vorpal_mats 2"));
        }

        [Fact]
        public void StatusDumpsStatsHandArmorEffectsAndHierarchy()
        {
            string output = World.Run("vorpal_give 3", "equip SwordVorpal", "vorpal_status");
            // The numbers are the quality 3 values, because vorpal_give 3 made the sword at level
            // 3.
            Assert.Contains("SwordVorpal L3: slash 139.5, spirit 36, block 75.6, parry x2.7", output);
            // The hand shows the unlocalized name token and the quality.
            Assert.Contains("Right hand: $item_vorpalsword Q3", output);
            Assert.Contains("Body armor: 18", output);
            Assert.Contains("Status effects: SE_VorpalEdge", output);
            // The hierarchy names a Nature variant even though only a SwordVorpal was given.
            Assert.Contains("Hierarchy of SwordFreyrsVorpalNature", output);
        }

        [Fact]
        public void SwordsListsVanillaSwordsThenOurs()
        {
            string output = World.Run("vorpal_swords");
            // The total is the sum of the parts: 93 + 25 = 118.
            Assert.Contains("[Vorpal]   SwordSilver (OneHandedWeapon) L4: total 118 (slash 93, spirit 25), block 48, parry x1.5", output);
            Assert.DoesNotContain("SwordCheat", output);
            Assert.DoesNotContain("(Material)", output);
            // Vanilla swords come before ours, so a vanilla variant's line precedes SwordVorpal's
            // level 1 line.
            Assert.True(output.IndexOf("SwordNiedhogg_Nature (") < output.IndexOf("SwordVorpal (OneHandedWeapon) L1: total 112.5"));
            Assert.Contains("swords written to LogOutput.log", output);
        }
    }
}
