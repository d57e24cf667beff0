// Loading, the config and its balance migration, the items, translations and diagnostics (jobs 1, 2, 3, 20, 21).
using System.IO;
using System.Linq;
using HarmonyLib;
using VorpalBlade;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Checks what load produces: the config file, items, recipes, translations and logging. All
    /// tests but one read the shared World, and the migration test starts a game process of its
    /// own.
    /// </summary>
    public class LoadTests
    {
        // Each test starts in the one world, emptied.
        public LoadTests() => World.Fresh();

        /// <summary>
        /// Looks up an item prefab's shared data in ObjectDB. An unknown prefab name fails on the
        /// null result.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(string prefab) =>
            ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

        [Fact]
        public void LoadWritesTheConfigLogsTheVersionsAndPatches()
        {
            // Even with default values, each numbered section must be written to the config on
            // load.
            string cfg = File.ReadAllText(Path.Combine(World.GameDir, "BepInEx", "config", "valheim.freyrsvorpalsword.cfg"));
            foreach (string section in new[] { "1. Vorpal Sword", "2. Freyrs Vorpal Sword", "3. Recipe", "4. Glow", "5. Testing", "6. EpicLoot", "7. Balance" })
                Assert.Contains("[" + section + "]", cfg);
            Assert.Contains("Freyr's Vorpal Sword 1.0.3 loading. Valheim 0.220.5, Jotunn 2.24.3", World.LoadLog);
            Assert.Contains("[Vorpal] EpicLoot 0.10.6 detected", World.LoadLog);
            // The DoCrafting patch being owned by Plugin.Guid shows the Harmony patches were
            // applied.
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), "DoCrafting")).Owners);
        }

        // One start with an old balance, EpicLoot's own throw instead of the native one, no test commands and a mis-named upgrade station.
        [Fact]
        public void OldBalanceResetsStatsOnceAndNativeThrowOffThrowsNothing()
        {
            // Each config value exercises one path. Slash 100 and splash 0.9 are stats the
            // migration should reset, MaxInWorld and CraftCost should survive, "high" does not
            // parse, "nobench" names no station, and BalanceVersion 0 forces the migration.
            string game = Processes.NewGame("[1. Vorpal Sword]", "Slash = 100", "[2. Freyrs Vorpal Sword]", "MaxInWorld = 2",
                "[3. Recipe]", "CraftStationLevel = high", "CraftCost = SwordSilver:1, Silver:5", "Upgrade3Station = nobench", "[5. Testing]", "VerboseLogging = true",
                "[6. EpicLoot]", "NativeThrow = false", "FightsOnItsOwnSplashDamage = 0.9", "[7. Balance]", "BalanceVersion = 0");
            // TestCommands is left unset, so vorpal_give is rejected and the sword is spawned
            // instead.
            string output = Processes.Run("--game " + game + " --epicloot",
                "vorpal_give 1", "spawn SwordVorpal", "equip SwordVorpal", "spawn Troll 1 6", "attack secondary", "wait 1", "inventory");

            string cfg = File.ReadAllText(Path.Combine(game, "BepInEx", "config", "valheim.freyrsvorpalsword.cfg"));
            // Both reset stats, slash and splash, are back at their defaults, and they make up the
            // "2 stat(s)" in the migration message.
            Assert.Contains("Slash = 85.5", cfg);
            Assert.Contains("FightsOnItsOwnSplashDamage = 0.45", cfg);
            Assert.Contains("MaxInWorld = 2", cfg);
            Assert.Contains("CraftCost = SwordSilver:1, Silver:5", cfg);
            // The value "high" could not be parsed, so the level is written as 3 and a warning is
            // logged.
            Assert.Contains("CraftStationLevel = 3", cfg);
            Assert.Contains("\"3. Recipe.CraftStationLevel\" could not be parsed", output);
            // The version is stored as 3, so the reset runs only once.
            Assert.Contains("BalanceVersion = 3", cfg);
            Assert.Contains("Balance migrated to 3: 2 stat(s) reset", output);
            Assert.Contains("Unknown command vorpal_give", output);
            // With NativeThrow off, the secondary attack must leave the troll untouched and the
            // sword in hand.
            Assert.Contains("{\"Type\":\"Throwable\"},{\"Type\":\"RecallWeapon\"}", output);
            Assert.DoesNotContain("Troll takes", output);
            Assert.Contains("SwordVorpal: Vorpal Sword L1 x1 (in hand)", output);
            // An upgrade recipe naming an unknown station is not registered at all.
            Assert.DoesNotContain("Recipe_SwordVorpal_Upgrade_nobench", output);
        }

        [Fact]
        public void ItemsCarryConfigStatsSharedEffectIconAndSplitBlade()
        {
            Assert.Equal(3, Shared("SwordVorpal").m_maxQuality);
            Assert.Equal(85.5f, Shared("SwordVorpal").m_damages.m_slash);
            // The Freyr's and every gem variant share level 4 and slash 263.7, while the Vorpal
            // stops at level 3.
            foreach (string prefab in new[] { "SwordFreyrsVorpal" }.Concat(Variants.PrefabNames))
            {
                Assert.Equal(4, Shared(prefab).m_maxQuality);
                Assert.Equal(263.7f, Shared(prefab).m_damages.m_slash);
            }
            foreach (string prefab in Diag.AllOurPrefabs())
            {
                // Same checks that every one of our prefabs uses the one EquipEffect instance, not
                // an equal copy.
                Assert.Same(Plugin.EquipEffect, Shared(prefab).m_equipStatusEffect);
                Assert.Equal("FreyrsVorpalSwordIcon", Shared(prefab).m_icons[0].texture.name);
                Assert.Equal(2, ObjectDB.instance.GetItemPrefab(prefab).GetComponentInChildren<UnityEngine.MeshFilter>(true).sharedMesh.subMeshCount);
            }
            // This extra recipe only upgrades, which lets the Vorpal reach its next level at the
            // Galdr table.
            Recipe extra = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_SwordVorpal_Upgrade_piece_magetable");
            Assert.True(extra.m_noCraftOnlyUpgrade);
            Assert.Equal("piece_magetable", extra.m_craftingStation.name);
        }

        // The gem versions: Freyr's stats and recipe from vanilla's gem recipe plus the extra cost.
        [Fact]
        public void GemVersionRecipeTakesFreyrsTheVanillaGemMaterialsAndExtraCost()
        {
            Recipe blood = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "SwordFreyrsVorpalBlood");
            Assert.Equal("blackforge", blood.m_craftingStation.name);
            Assert.Equal(3, blood.m_minStationLevel);
            // Assert.Equal compares the resources as a sequence, so their order counts too.
            Assert.Equal(new[] { "SwordFreyrsVorpal x1", "GemstoneRed x1", "FlametalNew x5", "Eitr x10" },
                blood.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount));

            World.ForgeFreyr();
            string serial = OnlyOne.SerialOf(World.Item("SwordFreyrsVorpal"));
            string output = World.Run("spawn GemstoneRed", "spawn FlametalNew 5", "spawn Eitr 10", "craft SwordFreyrsVorpalBlood", "equip SwordFreyrsVorpalBlood");
            // Crafting consumes the Freyr's and gives the gem version the same serial, so it is
            // still the one sword.
            Assert.Null(World.Item("SwordFreyrsVorpal"));
            Assert.Equal(serial, OnlyOne.SerialOf(World.Item("SwordFreyrsVorpalBlood")));
            // The item carries more than one custom data entry, not only the serial.
            Assert.True(World.Item("SwordFreyrsVorpalBlood").m_customData.Count > 1);
            // The gem version glows in the first gem variant's configured color, not in the base
            // GlowColor.
            Assert.Contains("Glow applied: light range 3.5 intensity 1.2 color " + Variants.Gems[0].GlowColor.Value, output);
        }

        [Fact]
        public void TranslationsNameTheSwordsAndTheStationSentence()
        {
            Localization loc = Localization.instance;
            Assert.Equal("Vorpal Sword", loc.Localize("$item_vorpalsword"));
            Assert.EndsWith("Upgrade it to level 3 at the Galdr table.", loc.Localize("$item_vorpalsword_desc"));
            Assert.Equal("Freyr's Vorpal Sword", loc.Localize("$item_freyrsvorpalsword"));
            Assert.Equal("Freyr's Vorpal Sword (Blood)", loc.Localize("$item_freyrsvorpalsword_blood"));
            Assert.Equal("Freyr's Vorpal Sword", loc.Localize(EpicLootIntegration.LegendaryNameToken));
            Assert.StartsWith("Fights on Its Own", loc.Localize(FightsOnItsOwn.DisplayToken));
            Assert.Contains("SwordVorpal: Vorpal Sword L2 x1", World.Run("vorpal_give 2", "inventory"));
        }

        [Fact]
        public void DiagnosticsLogOnlyWithVerboseLogging()
        {
            // These load messages appear because the shared World runs with verbose logging on.
            Assert.Contains("[Vorpal] Prefab check 'Silver': found", World.LoadLog);
            Assert.Contains("Native throw + recall enabled through EpicLoot (7/7 EpicLoot hooks found)", World.LoadLog);
            Assert.Contains("[Vorpal] Equipped SwordVorpal L1", World.Run("vorpal_give 1", "equip SwordVorpal"));
            // The same actions must then log nothing. The finally block restores verbose logging,
            // because later tests share this World.
            Plugin.VerboseLogging.Value = false;
            try
            {
                string quiet = World.Run("unequip SwordVorpal", "equip SwordVorpal", "vorpal_give 1", "vorpal_status");
                Assert.DoesNotContain("[Vorpal]", quiet);
                Assert.DoesNotContain("Status written", quiet);
            }
            finally
            {
                Plugin.VerboseLogging.Value = true;
            }
        }
    }
}
