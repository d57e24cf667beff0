/*
 * Sets up a Valheim mod that adds two swords cloned from the vanilla silver sword: the Vorpal
 * Sword, which goes up to level 3, and Freyr's Vorpal Sword, which goes up to level 4. Awake binds
 * every setting, mostly through Synced, which marks them admin-only so Jotunn's config sync treats
 * them as server-controlled. It then resets drifted stats once per balance release, adds English
 * texts, and optionally adds test console commands. Finally it hooks Jotunn events and applies the
 * Harmony patches. AddItems builds the items once vanilla prefabs exist, and recipes are rebuilt
 * after items register. ApplyVorpalStats and ApplyFreyrStats map config onto item data both at
 * creation and again after each server config sync.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VorpalBlade
{
    /// <summary>
    /// Jotunn is a hard dependency, while EpicLoot is soft: when it is present it loads first, and
    /// when it is absent this plugin still loads. Clients and server must all run this mod, with
    /// versions matching down to the minor number.
    /// </summary>
    [BepInPlugin(Guid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(EpicLootIntegration.EpicLootGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Besides identifying the plugin, this string is the Harmony instance id used in Awake,
        /// and BepInEx names this mod's config file after it.
        /// </summary>
        public const string Guid = "valheim.freyrsvorpalsword";
        public const string ModName = "Freyr's Vorpal Sword";
        public const string ModVersion = "1.0.3";
        /// <summary>
        /// Both custom items are cloned from this vanilla prefab. It is also the single placeholder
        /// requirement in every item and extra recipe config, and it is the prefab whose baseline
        /// stats get logged.
        /// </summary>
        public const string BasePrefab = "SwordSilver";

        public const string VorpalPrefab = "SwordVorpal";
        public const string VorpalNameToken = "$item_vorpalsword";
        public const string VorpalDescToken = "$item_vorpalsword_desc";
        public const string VorpalName = "Vorpal Sword";
        public const string VorpalDesc = "A silver blade quenched in venom and drake-frost, like the rivers at the world's beginning. It burns green in the hand, goes snicker-snack through anything foolish enough to stand before it, and it remembers a greater name.";
        /// <summary>
        /// Written into m_maxQuality. It also bounds the range of upgrade levels that
        /// UpgradeStationLine scans: with 3, those are levels 2 and 3.
        /// </summary>
        public const int VorpalMaxQuality = 3;

        public const string FreyrPrefab = "SwordFreyrsVorpal";
        public const string FreyrNameToken = "$item_freyrsvorpalsword";
        public const string FreyrDescToken = "$item_freyrsvorpalsword_desc";
        public const string FreyrName = "Freyr's Vorpal Sword";
        public const string FreyrDesc = "Freyr gave this sword away for love, and at Ragnarök he will wish he hadn't. Tempered in Muspelheim's fire, it is ready for Surtr. One, two! One, two! Snicker-snack.";
        /// <summary>
        /// Freyr's sword has one more upgrade level than the Vorpal Sword, so its per-level stats
        /// apply across levels 2 to 4.
        /// </summary>
        public const int FreyrMaxQuality = 4;

        /// <summary>
        /// Both hashes are computed from literal copies of VorpalPrefab and FreyrPrefab, so
        /// renaming a prefab constant means changing the matching literal too.
        /// </summary>
        public static readonly int VorpalHash = "SwordVorpal".GetStableHashCode();
        public static readonly int FreyrHash = "SwordFreyrsVorpal".GetStableHashCode();
        /// <summary>
        /// Both are set first thing in Awake and are static, so patches and other classes can reach
        /// the plugin and its logger.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        // Stats (synced)
        internal static ConfigEntry<float> Slash, SlashPerLevel, Spirit, SpiritPerLevel, BlockPower, BlockPowerPerLevel,
            ParryBonus, ArmorBonus, ArmorBonusPerLevel, BlockingSkillBonus, BlockingSkillBonusPerLevel;
        /// <summary>
        /// Freyr's per-level entries share their keys with the Vorpal ones ("SlashPerLevel" and so
        /// on); only the section name tells them apart in the config file.
        /// </summary>
        internal static ConfigEntry<float> FreyrSlashPerLevel, FreyrSpiritPerLevel, FreyrBlockPowerPerLevel, FreyrArmorBonusPerLevel, FreyrBlockingSkillBonusPerLevel;
        internal static ConfigEntry<float> FreyrSlash, FreyrSpirit, FreyrBlockPower, FreyrParryBonus, FreyrArmorBonus, FreyrBlockingSkillBonus;
        // Recipes (synced)
        internal static ConfigEntry<string> Station, Upgrade2Station, Upgrade3Station, FreyrStation, DiscoverBy;
        internal static ConfigEntry<string> CraftCost, Upgrade2Cost, Upgrade3Cost, FreyrCost, FreyrUpgradeCost;
        /// <summary>
        /// FreyrNeedsVorpalQuality is the minimum Vorpal Sword level accepted as the ingredient for
        /// Freyr's sword.
        /// </summary>
        internal static ConfigEntry<int> CraftStationLevel, Upgrade2StationLevel, Upgrade3StationLevel, FreyrStationLevel, FreyrNeedsVorpalQuality;
        // Glow (client)
        internal static ConfigEntry<Color> GlowColor;
        /// <summary>
        /// The glow entries are bound with plain Config.Bind, not Synced, so each player keeps
        /// their own values.
        /// </summary>
        internal static ConfigEntry<float> GlowIntensity, LightRange, LightIntensity;
        // Testing (client)
        internal static ConfigEntry<bool> VerboseLogging, TestCommands;
        // EpicLoot (synced)
        internal static ConfigEntry<bool> EpicLootEnabled, NativeThrowEnabled;
        /// <summary>
        /// Also bound with plain Config.Bind, so each client picks its own effect prefab even
        /// though the rest of section 6 is synced.
        /// </summary>
        internal static ConfigEntry<string> FightsVfx;
        internal static ConfigEntry<int> LegendaryEffectCount;
        // Server rules (synced)
        internal static ConfigEntry<int> MaxInWorld;
        // Share of the throw's damage dealt to the OTHER enemies by Fights on Its Own (synced)
        internal static ConfigEntry<float> FightsSplashDamage;
        // Balance release of the stat defaults; see MigrateBalance().
        public const int CurrentBalance = 3;
        /// <summary>
        /// Holds which balance release the stored stats come from. MigrateBalance compares it with
        /// CurrentBalance to decide whether to reset.
        /// </summary>
        internal static ConfigEntry<int> BalanceVersion;

        // Effects
        internal static SE_Vorpal EquipEffect;

        /// <summary>
        /// The order matters here. MigrateBalance walks the entries already bound, so every stat
        /// has to be bound before it runs. Event handlers and Harmony patches come last, after all
        /// the settings they read exist.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            // In-game damage at a quality level is the base value plus the per-level value times
            // (level − 1): 85.5, then 85.5 + 27 = 112.5, then 139.5, as the description says.
            Slash = Synced("1. Vorpal Sword", "Slash", 85.5f, "Slash damage at level 1 (Silver sword: 75). Defaults L1-3: 85.5 / 112.5 / 139.5.");
            SlashPerLevel = Synced("1. Vorpal Sword", "SlashPerLevel", 27f, "Extra slash per upgrade (vanilla swords: 6).");
            Spirit = Synced("1. Vorpal Sword", "Spirit", 27f, "Spirit damage at level 1 (good against undead).");
            SpiritPerLevel = Synced("1. Vorpal Sword", "SpiritPerLevel", 4.5f, "Extra spirit per upgrade.");
            // Worked with BlockPowerPerLevel: 54, 54 + 10.8 = 64.8, 54 + 21.6 = 75.6.
            BlockPower = Synced("1. Vorpal Sword", "BlockPower", 54f, "Block armor at level 1 (Silver sword 30, Black metal 39, Mistwalker 48). Defaults L1-3: 54 / 64.8 / 75.6.");
            BlockPowerPerLevel = Synced("1. Vorpal Sword", "BlockPowerPerLevel", 10.8f, "Extra block armor per upgrade.");
            ParryBonus = Synced("1. Vorpal Sword", "ParryBonus", 2.7f, "Parry (timed block) multiplier.");
            ArmorBonus = Synced("1. Vorpal Sword", "ArmorBonus", 7.2f, "Armor added while equipped, at level 1.");
            ArmorBonusPerLevel = Synced("1. Vorpal Sword", "ArmorBonusPerLevel", 5.4f, "Extra armor bonus per upgrade. Defaults L1-3: +7.2 / +12.6 / +18.");
            BlockingSkillBonus = Synced("1. Vorpal Sword", "BlockingSkillBonus", 9f, "Blocking skill levels added while equipped, at level 1.");
            BlockingSkillBonusPerLevel = Synced("1. Vorpal Sword", "BlockingSkillBonusPerLevel", 4.5f, "Extra Blocking skill per upgrade. Defaults L1-3: +9 / +13.5 / +18.");

            // The level 4 figure in the text follows from FreyrSlashPerLevel: 263.7 + 5.4 × 3 =
            // 279.9.
            FreyrSlash = Synced("2. Freyrs Vorpal Sword", "Slash", 263.7f, "Slash damage at level 1 (L4: 279.9).");
            FreyrSlashPerLevel = Synced("2. Freyrs Vorpal Sword", "SlashPerLevel", 5.4f, "Extra slash per upgrade (levels 1-4, like Nidhogg).");
            FreyrSpirit = Synced("2. Freyrs Vorpal Sword", "Spirit", 40.5f, "Spirit damage at level 1.");
            FreyrSpiritPerLevel = Synced("2. Freyrs Vorpal Sword", "SpiritPerLevel", 4.5f, "Extra spirit per upgrade.");
            FreyrBlockPower = Synced("2. Freyrs Vorpal Sword", "BlockPower", 63f, "Block armor (best vanilla one-handed weapon: 66).");
            // With the default of 0, Freyr's block power stays at 63 on every level.
            FreyrBlockPowerPerLevel = Synced("2. Freyrs Vorpal Sword", "BlockPowerPerLevel", 0f, "Extra block armor per upgrade.");
            FreyrParryBonus = Synced("2. Freyrs Vorpal Sword", "ParryBonus", 3.6f, "Parry (timed block) multiplier (best vanilla: x4, knives).");
            FreyrArmorBonus = Synced("2. Freyrs Vorpal Sword", "ArmorBonus", 23.4f, "Armor added while equipped, at level 1.");
            FreyrArmorBonusPerLevel = Synced("2. Freyrs Vorpal Sword", "ArmorBonusPerLevel", 0f, "Extra armor bonus per upgrade (levels 2-4). 0 = the same at every level.");
            FreyrBlockingSkillBonus = Synced("2. Freyrs Vorpal Sword", "BlockingSkillBonus", 22.5f, "Blocking skill levels added while equipped, at level 1.");
            FreyrBlockingSkillBonusPerLevel = Synced("2. Freyrs Vorpal Sword", "BlockingSkillBonusPerLevel", 0f, "Extra Blocking skill per upgrade (levels 2-4). 0 = the same at every level.");

            // Bound directly rather than through Synced so that it can carry an acceptable range
            // of 1 to 100. It keeps the admin-only flag, and MigrateBalance explicitly skips it.
            MaxInWorld = Config.Bind("2. Freyrs Vorpal Sword", "MaxInWorld", 1,
                new ConfigDescription("How many Freyr's Vorpal Swords may exist in one world (gem versions count). 1 = there should be only one. The server's value is the one that counts. Lowering it never removes swords that already exist; it only stops new ones being forged.",
                    new AcceptableValueRange<int>(1, 100),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // One entry drives discovery of both swords. The description asks for a
            // comma-separated list of prefab names.
            DiscoverBy = Synced("3. Recipe", "DiscoverBy", "Guck, FreezeGland",
                "Learn both swords (craft, all upgrades and the Black forge recipe at once) when you first pick up ANY of these items.");
            Station = Synced("3. Recipe", "CraftingStation", "forge",
                "Station prefab to craft and repair the Vorpal Sword (forge, blackforge, piece_magetable, ...).");
            CraftStationLevel = Synced("3. Recipe", "CraftStationLevel", 3, "Station level to craft (Silver sword needs Forge 3).");
            CraftCost = Synced("3. Recipe", "CraftCost", "SwordSilver:1, Silver:20, Guck:10, FreezeGland:5",
                "Vorpal Sword craft (level 1). Format 'Prefab:amount, Prefab:amount'.");
            Upgrade2Station = Synced("3. Recipe", "Upgrade2Station", "forge", "Station for the level 2 upgrade.");
            Upgrade2StationLevel = Synced("3. Recipe", "Upgrade2StationLevel", 3, "Station level for the level 2 upgrade.");
            Upgrade2Cost = Synced("3. Recipe", "Upgrade2Cost", "BlackMetal:20, Guck:10", "Materials for the level 2 upgrade (Plains).");
            Upgrade3Station = Synced("3. Recipe", "Upgrade3Station", "piece_magetable",
                "Station for the level 3 upgrade (piece_magetable = Galdr table). Changing upgrade stations needs a game restart.");
            Upgrade3StationLevel = Synced("3. Recipe", "Upgrade3StationLevel", 1, "Station level for the level 3 upgrade.");
            Upgrade3Cost = Synced("3. Recipe", "Upgrade3Cost", "Eitr:15, Silver:10", "Materials for the level 3 upgrade (Mistlands).");
            FreyrStation = Synced("3. Recipe", "FreyrStation", "blackforge",
                "Station that forges (and repairs) Freyr's Vorpal Sword (blackforge = Black forge).");
            FreyrStationLevel = Synced("3. Recipe", "FreyrStationLevel", 3, "Black forge level to forge and upgrade Freyr's Vorpal Sword (vanilla Nidhogg: 3).");
            FreyrCost = Synced("3. Recipe", "FreyrCost", "SwordVorpal:1, FlametalNew:15, Eitr:10, Upgrader6Weapon:1",
                "Materials to forge Freyr's Vorpal Sword (Ashlands). The Vorpal Sword is consumed and its enchantments carry over. Upgrader* items work like vanilla's (Nidhogg needs Upgrader6Weapon): one per craft and per upgrade.");
            FreyrUpgradeCost = Synced("3. Recipe", "FreyrUpgradeCost", "FlametalNew:5, Eitr:5",
                "Materials per upgrade level of Freyr's Vorpal Sword and its gem versions' base (levels 2-4, vanilla scaling: L2 x1, L3 x2, L4 x4).");
            // Adds one cost entry per gem variant, keyed by the gem's suffix. The entry is stored
            // on the gem object itself, so code holding the gem can read its configured cost.
            foreach (Variants.Gem gem in Variants.Gems)
            {
                gem.ExtraCost = Synced("3. Recipe", gem.Suffix + "GemExtraCost", gem.DefaultExtraCost,
                    "Extra materials for the " + gem.Color + "-gem version (" + gem.Label + "), on top of vanilla's Nidhogg gem recipe. Format 'Prefab:amount'. Empty = none.");
            }
            // The config key is "FreyrNeedsVorpalLevel", which differs from the field name; the
            // key is what appears in the file.
            FreyrNeedsVorpalQuality = Synced("3. Recipe", "FreyrNeedsVorpalLevel", 3, "The Vorpal Sword must be at least this level to be forged into Freyr's Vorpal Sword.");

            GlowColor = Config.Bind("4. Glow", "Color", new Color(0.2f, 1f, 0.3f, 1f), "Blade glow color.");
            GlowIntensity = Config.Bind("4. Glow", "EmissionIntensity", 3f, "Brightness of the blade itself.");
            LightRange = Config.Bind("4. Glow", "LightRange", 3.5f, "Range of the green light cast while held.");
            LightIntensity = Config.Bind("4. Glow", "LightIntensity", 1.2f, "Intensity of the light cast while held.");
            foreach (Variants.Gem gem in Variants.Gems)
            {
                // Per-gem glow colors are client-side like the base glow and are stored on each
                // gem object.
                gem.GlowColor = Config.Bind("4. Glow", gem.Suffix + "GemColor", gem.DefaultGlow, "Blade glow of the " + gem.Color + "-gem Freyr's Vorpal Sword.");
            }

            VerboseLogging = Config.Bind("5. Testing", "VerboseLogging", false,
                "Write detailed [Vorpal] diagnostics to LogOutput.log (equip, hits, blocks, glow, recipes, forging, EpicLoot). Turn off after testing.");
            TestCommands = Config.Bind("5. Testing", "TestCommands", false,
                "Enable the F5 console commands vorpal_give, vorpal_mats, vorpal_status, vorpal_lock, vorpal_swords. Turn off after testing.");

            EpicLootEnabled = Synced("6. EpicLoot", "Enabled", true,
                "Register the 'Freyr's Vorpal Sword' unique (only the one Freyr's Vorpal Sword can carry it) and keep Freyr's out of loot and Haldor. Needs a restart.");
            NativeThrowEnabled = Synced("6. EpicLoot", "NativeThrow", true,
                "Every sword in this mod can be thrown (secondary attack) and comes back to your hand, using EpicLoot's throw and recall. Only works with EpicLoot installed. Needs a restart.");
            LegendaryEffectCount = Synced("6. EpicLoot", "LegendaryEffectCount", 6,
                "Total magic effects on the unique: 3 guaranteed (poison, frost, Fights on Its Own) plus random ones. Mjolnir uses 6. Needs a restart.");
            FightsSplashDamage = Synced("6. EpicLoot", "FightsOnItsOwnSplashDamage", 0.45f,
                "Share of the throw's damage that Fights on Its Own deals to every OTHER enemy within the radius (0.5 = half). The enemy the sword hits takes the full throw. The radius comes from the enchant: 3-4 m Legendary, 4-5 Mythic, 5-6 Ancient.");
            FightsVfx = Config.Bind("6. EpicLoot", "FightsOnItsOwnEffect", "fx_eikthyr_stomp",
                "Visual effect when the thrown unique strikes every enemy around it (any vanilla fx_ prefab name).");

            MigrateBalance();

            AddTranslations();
            Log.LogInfo("Freyr's Vorpal Sword " + ModVersion + " loading. Valheim " + Version.GetVersionString() + ", Jotunn " + Jotunn.Main.Version + ". " +
                        "Verbose=" + VerboseLogging.Value + ", TestCommands=" + TestCommands.Value);

            // TestCommands is read only here at startup, so turning it on or off takes effect
            // after a restart. A failure in ModQuery.Enable only logs a warning, and the rest of
            // Awake still runs.
            if (TestCommands.Value)
            {
                CommandManager.Instance.AddConsoleCommand(new GiveCommand());
                CommandManager.Instance.AddConsoleCommand(new MatsCommand());
                CommandManager.Instance.AddConsoleCommand(new StatusCommand());
                CommandManager.Instance.AddConsoleCommand(new LockCommand());
                CommandManager.Instance.AddConsoleCommand(new SwordsCommand());
                try { ModQuery.Enable(); }
                catch (Exception ex) { Log.LogWarning("[Vorpal] ModQuery unavailable: " + ex.Message); }
            }

            // AddItems and LogOtherMods each unsubscribe themselves, so each runs only on the
            // first time vanilla prefabs become available.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
            PrefabManager.OnVanillaPrefabsAvailable += LogOtherMods;
            // This handler is never removed, so recipes are rebuilt every time Jotunn raises
            // OnItemsRegistered.
            ItemManager.OnItemsRegistered += () =>
            {
                Diag.Log("ObjectDB items registered.");
                Diag.LogThrowNumbers();
                Costs.RebuildRecipes();
            };
            // When the server's synced values arrive, the stats on the live prefabs and the
            // recipes are rebuilt from them.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) =>
            {
                ReapplyFromConfig();
            };

            // PatchAll applies every Harmony patch class in this assembly. The same instance is
            // handed to the EpicLoot integration so it can add its own patches.
            Harmony harmony = new Harmony(Guid);
            harmony.PatchAll();

            EpicLootIntegration.Init(harmony);
        }

        // One sentence for each upgrade level done at another station than the craft.
        private static string UpgradeStationLine()
        {
            // If StationFor gives forge for levels 1 and 2 and piece_magetable for level 3, then
            // Range(2, 2) yields 2 and 3, only 3 passes the filter, and the result is " Upgrade it
            // to level 3 at the Galdr table.". If every level uses the craft station, the result
            // is empty.
            string craft = Costs.StationFor(1);
            var others = Enumerable.Range(2, VorpalMaxQuality - 1).Where(q => Costs.StationFor(q) != craft);
            return string.Concat(others.Select(q =>
                string.Format(" Upgrade it to level {0} at the {1}.", q, StationDisplayName(Costs.StationFor(q)))));
        }

        // The station prefab's in-game name.
        private static string StationDisplayName(string prefab)
        {
            // Any prefab not listed here is shown under its raw prefab name, for example a station
            // added by another mod.
            switch (prefab)
            {
                case "piece_workbench": return "Workbench";
                case "forge": return "Forge";
                case "piece_stonecutter": return "Stonecutter";
                case "piece_artisanstation": return "Artisan table";
                case "blackforge": return "Black forge";
                case "piece_magetable": return "Galdr table";
                default: return prefab;
            }
        }

        private static void AddTranslations()
        {
            // Only English texts are added. Tokens are stored with a leading '$', while
            // localization keys are stored without it, hence the TrimStart calls. The Vorpal
            // description has the upgrade-station sentence appended once at load, so later station
            // changes show up in it only after a restart.
            var localization = LocalizationManager.Instance.GetLocalization();
            var english = "English";
            localization.AddTranslation(ref english, Variants.Translations());
            localization.AddTranslation(ref english, new Dictionary<string, string>
            {
                { VorpalNameToken.TrimStart('$'), VorpalName },
                { VorpalDescToken.TrimStart('$'), VorpalDesc + UpgradeStationLine() },
                { FreyrNameToken.TrimStart('$'), FreyrName },
                { FreyrDescToken.TrimStart('$'), FreyrDesc },
                { EpicLootIntegration.LegendaryNameToken.TrimStart('$'), FreyrName },
                { FightsOnItsOwn.DisplayToken.TrimStart('$'), "Fights on Its Own: thrown, it strikes every enemy within {0:0.#} m" },
                { FightsOnItsOwn.DescToken.TrimStart('$'), "Freyr's sword fought by itself in a wise hand. Throw it, and it strikes every enemy around where it lands." },
                { EpicLootIntegration.LegendaryDescToken.TrimStart('$'), "The sword that fought on its own in a wise hand. Freyr paid it to Skírnir for Gerðr, and will face Surtr without it. You will not make his mistake." }
            });
        }

        // After EpicLoot finished loading, so the log can carry its version and every loaded mod.
        private static void LogOtherMods()
        {
            // The match is case-insensitive on the GUID containing "epicloot" or the name
            // containing "Epic Loot" or "EpicLoot". Each hit is listed as "Name Version (GUID)".
            PrefabManager.OnVanillaPrefabsAvailable -= LogOtherMods;
            var epicloot = Chainloader.PluginInfos.Values
                .Where(p => p.Metadata.GUID.IndexOf("epicloot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            p.Metadata.Name.IndexOf("Epic Loot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            p.Metadata.Name.IndexOf("EpicLoot", StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(p => p.Metadata.Name + " " + p.Metadata.Version + " (" + p.Metadata.GUID + ")").ToList();
            // The messages go through Diag.Log, not the plugin logger directly.
            Diag.Log(epicloot.Count > 0 ? "EpicLoot-family mods loaded: " + string.Join(", ", epicloot) : "EpicLoot not loaded.");
            Diag.Log(string.Format("Total BepInEx plugins loaded: {0}", Chainloader.PluginInfos.Count));
        }

        // Once per balance release: the sword stats (sections 1 and 2 except MaxInWorld, and the splash damage)
        // that differ from their defaults are reset to the defaults.
        private void MigrateBalance()
        {
            // BalanceVersion defaults to 0, so a brand-new config file always migrates once. Since
            // fresh values already equal their defaults, nothing is reset and the number is simply
            // raised to CurrentBalance.
            BalanceVersion = Config.Bind("7. Balance", "BalanceVersion", 0,
                "Which balance release this file's sword stats come from. When an update ships new stats, sections 1 and 2 and FightsOnItsOwnSplashDamage are reset to the new defaults once and this number is raised. Your own stat edits stay until the next balance release. Set it to 0 to reset the stats to defaults on the next start.");
            // Once the stored release is at or above CurrentBalance, nothing runs, so the user's
            // own stat edits survive until CurrentBalance is raised.
            if (BalanceVersion.Value >= CurrentBalance) return;

            int changed = 0;
            // Only entries bound before this call are visited. The filter keeps all of section 1,
            // all of section 2 except MaxInWorld, and the splash entry, matched by reference. Gem
            // costs, recipes and glow are never reset.
            foreach (var pair in Config)
            {
                var key = pair.Key;
                if (key.Section != "1. Vorpal Sword" && !(key.Section == "2. Freyrs Vorpal Sword" && key.Key != "MaxInWorld") && pair.Value != FightsSplashDamage) continue;
                // Equals on the boxed values compares by value, so an edited Slash of 100 against
                // the default 85.5 is reset, while an untouched 85.5 is skipped.
                if (Equals(pair.Value.BoxedValue, pair.Value.DefaultValue)) continue;
                Log.LogInfo(string.Format("[Vorpal] Balance {0} -> {1}: [{2}] {3} {4} -> {5}",
                    BalanceVersion.Value, CurrentBalance, key.Section, key.Key, pair.Value.BoxedValue, pair.Value.DefaultValue));
                pair.Value.BoxedValue = pair.Value.DefaultValue;
                changed++;
            }
            // The raised version and any resets are written to disk right away, so the migration
            // does not repeat on the next start.
            BalanceVersion.Value = CurrentBalance;
            Config.Save();
            Log.LogInfo(string.Format("[Vorpal] Balance migrated to {0}: {1} stat(s) reset to the new defaults.", CurrentBalance, changed));
        }

        /// <summary>
        /// Synced entries carry no acceptable-value range, so any value the type can parse is
        /// accepted.
        /// </summary>
        private ConfigEntry<T> Synced<T>(string section, string key, T value, string description)
        {
            return Config.Bind(section, key, value,
                new ConfigDescription(description, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Everything runs inside one try. An exception logs an error and stops registration at
        /// that point, so items later in the sequence are not added.
        /// </summary>
        private void AddItems()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            try
            {
                // These checks only write diagnostics and change nothing.
                foreach (string checkName in Costs.AllItemNames())
                {
                    Diag.Log("Prefab check '" + checkName + "': " + (PrefabManager.Instance.GetPrefab(checkName) != null ? "found" : checkName == VorpalPrefab ? "added by this mod" : "MISSING"));
                }
                foreach (string stationName in Costs.AllStationNames())
                {
                    GameObject stationObj = PrefabManager.Instance.GetPrefab(stationName);
                    CraftingStation station = stationObj != null ? stationObj.GetComponent<CraftingStation>() : null;
                    Diag.Log("Prefab check station '" + stationName + "': " + (station != null ? "found (" + station.m_name + ", upgrader=" + station.m_upgrader + ")" : "MISSING or not a crafting station"));
                }
                Diag.DumpHierarchy(PrefabManager.Instance.GetPrefab(BasePrefab), "vanilla " + BasePrefab);

                // Optional FX: check the configured prefab
                Diag.CheckEffectPrefab(FightsVfx.Value, "stomp", "eikthyr", "shockwave", "slam");

                // Shared equip effect
                var se = ScriptableObject.CreateInstance<SE_Vorpal>();
                se.name = "SE_VorpalEdge";
                se.m_name = "Vorpal Edge";
                se.m_tooltip = "The blade's green fire hardens your guard.";
                se.m_skillLevel = Skills.SkillType.Blocking;
                se.SetFor(false, 1);
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                // Kept in a static field so other code can reach the shared equip effect.
                EquipEffect = se;

                // Vorpal Sword (level 1: craft; levels 2 and 3: upgrade).
                var itemCfg = new ItemConfig();
                itemCfg.Name = VorpalNameToken;
                itemCfg.Description = VorpalDescToken;
                itemCfg.CraftingStation = Station.Value;
                itemCfg.RepairStation = Station.Value;
                itemCfg.MinStationLevel = CraftStationLevel.Value;
                // The requirement set here is a single base sword; CraftCost is not read anywhere
                // in this method.
                itemCfg.Requirements = new RequirementConfig[] { new RequirementConfig(BasePrefab, 1) };
                // The clone is built from the base prefab, and its shared data is edited below.
                // LogBaseline runs before ApplyVorpalStats so that it records the silver sword's
                // untouched values.
                var item = new CustomItem(VorpalPrefab, BasePrefab, itemCfg);
                var shared = item.ItemDrop.m_itemData.m_shared;
                LogBaseline(shared);
                ApplyVorpalStats(shared);
                SetupCommon(shared, se);
                BladeSplit.Prepare(item.ItemPrefab);
                ItemManager.Instance.AddItem(item);

                // Upgrade-only recipes: the same upgrade on other stations as well.
                foreach (string extra in Costs.ExtraUpgradeStations())
                {
                    var extraCfg = new RecipeConfig();
                    extraCfg.Name = Costs.ExtraRecipeName(extra);
                    extraCfg.Item = VorpalPrefab;
                    extraCfg.CraftingStation = extra;
                    // The recipe asks for level 1; StationLevelPatch supplies each upgrade's configured level.
                    extraCfg.MinStationLevel = 1;
                    extraCfg.Requirements = new RequirementConfig[] { new RequirementConfig(BasePrefab, 1) };
                    ItemManager.Instance.AddRecipe(new CustomRecipe(extraCfg));
                    Diag.Log("Added upgrade-only recipe " + Costs.ExtraRecipeName(extra) + " at '" + extra + "'");
                }

                // Freyr's Vorpal Sword (upgrades to level 4)
                var freyrCfg = new ItemConfig();
                freyrCfg.Name = FreyrNameToken;
                freyrCfg.Description = FreyrDescToken;
                freyrCfg.CraftingStation = FreyrStation.Value;
                freyrCfg.RepairStation = FreyrStation.Value;
                freyrCfg.MinStationLevel = FreyrStationLevel.Value;
                freyrCfg.Requirements = new RequirementConfig[] { new RequirementConfig(BasePrefab, 1) };
                // Built like the Vorpal Sword, but it takes its station and level from the Freyr
                // entries and skips the baseline log.
                var freyrItem = new CustomItem(FreyrPrefab, BasePrefab, freyrCfg);
                var freyrShared = freyrItem.ItemDrop.m_itemData.m_shared;
                ApplyFreyrStats(freyrShared);
                SetupCommon(freyrShared, se);
                BladeSplit.Prepare(freyrItem.ItemPrefab);
                ItemManager.Instance.AddItem(freyrItem);

                // Gem variants
                Variants.AddItems(se);

                // Logs the stats at level 1 and at the top level, to show each sword's full range.
                Log.LogInfo("Added " + VorpalPrefab + ": " + Diag.StatsAt(shared, 1) + " ... " + Diag.StatsAt(shared, VorpalMaxQuality));
                Log.LogInfo("Added " + FreyrPrefab + ": " + Diag.StatsAt(freyrShared, 1) + " ... " + Diag.StatsAt(freyrShared, FreyrMaxQuality));
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to add items: " + ex);
            }
        }

        /// <summary>
        /// The icon comes from the embedded image if that loads, and otherwise from a copy of the
        /// current first icon tinted with the glow color. If both are null, the cloned icons are
        /// kept. The shared effect takes its icon only once, from the first item passed in that has
        /// icons.
        /// </summary>
        internal static void SetupCommon(ItemDrop.ItemData.SharedData s, SE_Vorpal se)
        {
            Sprite icon = Glow.LoadEmbeddedIcon("icon_item") ?? Glow.TintIcon(s.m_icons != null && s.m_icons.Length > 0 ? s.m_icons[0] : null, GlowColor.Value);
            if (icon != null) s.m_icons = new Sprite[] { icon };
            if (se.m_icon == null && s.m_icons != null && s.m_icons.Length > 0) se.m_icon = s.m_icons[0];
            s.m_equipStatusEffect = se;
        }

        /// <summary>
        /// Returns quietly while no ObjectDB exists. Only stats and recipes are reapplied; icons,
        /// stations and texts set at load stay as they were. Any exception is logged instead of
        /// being rethrown into the sync event.
        /// </summary>
        private static void ReapplyFromConfig()
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null) return;
                ItemDrop vorpal = db.GetItemPrefab(VorpalPrefab)?.GetComponent<ItemDrop>();
                if (vorpal != null) ApplyVorpalStats(vorpal.m_itemData.m_shared);
                ItemDrop freyr = db.GetItemPrefab(FreyrPrefab)?.GetComponent<ItemDrop>();
                if (freyr != null) ApplyFreyrStats(freyr.m_itemData.m_shared);
                Variants.ReapplyStats();
                Costs.RebuildRecipes();
                Log.LogInfo("Applied server-synced config.");
                Diag.DumpStatus("after config sync");
            }
            catch (Exception ex) { Log.LogError("Reapplying synced config failed: " + ex); }
        }

        /// <summary>
        /// Reads the values the silver sword clone carries before any Vorpal stats are applied.
        /// </summary>
        private static void LogBaseline(ItemDrop.ItemData.SharedData s)
        {
            Log.LogInfo(BasePrefab + " baseline: slash " + s.m_damages.m_slash + " (+" + s.m_damagesPerLevel.m_slash + "/lvl), " +
                        "spirit " + s.m_damages.m_spirit + " (+" + s.m_damagesPerLevel.m_spirit + "/lvl), " +
                        "frost " + s.m_damages.m_frost + ", block " + s.m_blockPower + " (+" + s.m_blockPowerPerLevel + "/lvl), " +
                        "parry x" + s.m_timedBlockBonus + ", maxQuality " + s.m_maxQuality + ", durability " + s.m_maxDurability + ", weight " + s.m_weight);
        }

        /// <summary>
        /// Also rewrites the name and description tokens, so the clone shows this mod's texts
        /// instead of the silver sword's. Frost damage is left as cloned, and ArmorBonus and
        /// BlockingSkillBonus are not written here.
        /// </summary>
        private static void ApplyVorpalStats(ItemDrop.ItemData.SharedData s)
        {
            s.m_name = VorpalNameToken;
            s.m_description = VorpalDescToken;
            s.m_damages.m_slash = Slash.Value;
            s.m_damages.m_spirit = Spirit.Value;
            s.m_damagesPerLevel.m_slash = SlashPerLevel.Value;
            s.m_damagesPerLevel.m_spirit = SpiritPerLevel.Value;
            s.m_blockPower = BlockPower.Value;
            s.m_blockPowerPerLevel = BlockPowerPerLevel.Value;
            s.m_timedBlockBonus = ParryBonus.Value;
            s.m_maxQuality = VorpalMaxQuality;
        }

        /// <summary>
        /// Internal so that other classes can apply Freyr's stats to their own shared data. It
        /// writes the same set of fields as ApplyVorpalStats, but from the Freyr entries and with a
        /// maximum quality of 4.
        /// </summary>
        internal static void ApplyFreyrStats(ItemDrop.ItemData.SharedData s)
        {
            s.m_name = FreyrNameToken;
            s.m_description = FreyrDescToken;
            s.m_damages.m_slash = FreyrSlash.Value;
            s.m_damages.m_spirit = FreyrSpirit.Value;
            s.m_damagesPerLevel.m_slash = FreyrSlashPerLevel.Value;
            s.m_damagesPerLevel.m_spirit = FreyrSpiritPerLevel.Value;
            s.m_blockPower = FreyrBlockPower.Value;
            s.m_blockPowerPerLevel = FreyrBlockPowerPerLevel.Value;
            s.m_timedBlockBonus = FreyrParryBonus.Value;
            s.m_maxQuality = FreyrMaxQuality;
        }
    }
}
