// Stand-in for EpicLoot's plugin entry: built-in effects and uniques, iteminfo.json, the throw/recall patches and the enchant command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;
using EpicLoot.GatedItemType;
using EpicLoot.LegendarySystem;
using EpicLoot.MagicItemEffects;
using HarmonyLib;

namespace EpicLoot
{
    [BepInPlugin(Guid, "Epic Loot", Version)]
    [BepInDependency("com.jotunn.jotunn")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        internal const string Guid = "randyknapp.mods.epicloot";
        internal const string Version = "0.10.6";

        // Set in Awake, before anything of EpicLoot's runs.
        internal static ManualLogSource Log;

        // Used when BepInEx/config/EpicLoot/iteminfo.json is absent.
        private const string DefaultItemInfo = @"{""ItemInfo"": [
            {""Type"": ""Swords"", ""ItemsByBoss"": {""eikthyr"": [""SwordBronze""], ""bonemass"": [""SwordIron""], ""moder"": [""SwordSilver""], ""yagluth"": [""SwordBlackmetal""],
                ""queen"": [""SwordMistwalker""], ""fader"": [""SwordNiedhogg"", ""SwordNiedhogg_Blood"", ""SwordNiedhogg_Lightning"", ""SwordNiedhogg_Nature""]}},
            {""Type"": ""Spears"", ""ItemsByBoss"": {""eikthyr"": [""SpearFlint""], ""bonemass"": [""SpearBronze""], ""moder"": [""SpearElderbark""], ""yagluth"": [""SpearWolfFang""], ""queen"": [""SpearCarapace""]}}]}";

        private static readonly string[] Weapons = { "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow" };

        private void Awake()
        {
            Log = Logger;
            // EpicLoot reads its effects from magiceffects.json; this stub hard-codes ten of them.
            RegisterBuiltInEffects();
            // EpicLoot loads its uniques from legendaries.json; this stub fixes three swords in
            // code.
            SetupBuiltInUniques();
            GatedItemTypeHelper.Initialize(LoadItemInfo());
            ApplyPatches();
            global::Console.instance.AddCommand("enchant", "enchant <item prefab> <rarity>: roll an enchant of that rarity (Magic..Ancient) onto an inventory item.", Enchant);
            Log.LogInfo("Epic Loot " + Version + " loaded: " + MagicEffectRegistry.Effects.Count + " magic effects, " + UniqueLegendaryHelper.AllUniques.Count + " uniques");
        }

        // Built through API.AddMagicEffect so built-ins and other mods' effects share one path.
        private static void RegisterBuiltInEffects()
        {
            AddEffect(MagicEffectType.AddPoisonDamage, "+{0:0.#}% poison damage", 1f, Weapons, ItemRarity.Magic, 5f, 10f, 1f, 4f);
            AddEffect(MagicEffectType.AddFrostDamage, "+{0:0.#}% frost damage", 1f, Weapons, ItemRarity.Magic, 5f, 10f, 1f, 4f);
            AddEffect(MagicEffectType.AddFireDamage, "+{0:0.#}% fire damage", 1f, Weapons, ItemRarity.Magic, 5f, 10f, 1f, 4f);
            AddEffect(MagicEffectType.AddLightningDamage, "+{0:0.#}% lightning damage", 1f, Weapons, ItemRarity.Magic, 5f, 10f, 1f, 4f);
            AddEffect(MagicEffectType.ModifyDamage, "+{0:0.#}% damage", 1f, Weapons, ItemRarity.Magic, 5f, 10f, 1f, 5f);
            AddEffect(MagicEffectType.ModifyBlockPower, "+{0:0.#}% block power", 1f, Weapons.Concat(new[] { "Shield" }).ToArray(), ItemRarity.Magic, 10f, 15f, 1f, 5f);
            AddEffect(MagicEffectType.ModifyDurability, "+{0:0.#}% durability", 1f, Weapons.Concat(new[] { "Shield", "Helmet", "Chest", "Legs", "Shoulder" }).ToArray(), ItemRarity.Magic, 20f, 30f, 5f, 15f);
            AddEffect(MagicEffectType.ModifyAttackSpeed, "+{0:0.#}% attack speed", 1f, Weapons, ItemRarity.Magic, 2f, 5f, 1f, 2f);
            AddEffect(MagicEffectType.Throwable, "Throwable", 0.2f, Weapons, ItemRarity.Epic, 1f, 1f, 0f, 0f);
            AddEffect(MagicEffectType.RecallWeapon, "Returns to your hand when thrown", 0.2f, Weapons, ItemRarity.Epic, 1f, 1f, 0f, 0f);
        }

        // Values grow by perRarity for each rarity above the lowest allowed one.
        private static void AddEffect(string type, string display, float weight, string[] itemTypes, ItemRarity lowest, float min, float max, float increment, float perRarity)
        {
            var def = new MagicEffectDefinition
            {
                Type = type,
                DisplayText = display,
                Description = display,
                SelectionWeight = weight,
                Requirements = new MagicEffectDefinition.EffectRequirements
                {
                    AllowedItemTypes = itemTypes.ToList(),
                    AllowedRarities = Enum.GetValues(typeof(ItemRarity)).Cast<ItemRarity>().Where(r => r >= lowest).Select(r => r.ToString()).ToList()
                }
            };
            foreach (ItemRarity rarity in Enum.GetValues(typeof(ItemRarity)).Cast<ItemRarity>().Where(r => r >= lowest))
            {
                float step = perRarity * (rarity - lowest);
                def.ValuesPerRarity[rarity.ToString()] = new MagicEffectDefinition.ValueRange { MinValue = min + step, MaxValue = max + step, Increment = increment };
            }
            API.AddMagicEffect(JsonSerializer.Serialize(def, EpicLootJson.Options));
        }

        private static void SetupBuiltInUniques()
        {
            var config = new LegendaryItemConfig();
            config.LegendaryItems.Add(Sword("SkadisEdge", "Skadi's Edge", "Cold as the mountain it was forged on.", 4, MagicEffectType.AddFrostDamage, MagicEffectType.ModifyDamage));
            config.LegendaryItems.Add(Sword("GlimmeringBlade", "Glimmering Blade", "It never quite stops shining.", 4, MagicEffectType.AddLightningDamage, MagicEffectType.ModifyAttackSpeed));
            config.MythicItems.Add(Sword("Tyrfing", "Tyrfing", "A cursed blade that never misses.", 5, MagicEffectType.AddFireDamage, MagicEffectType.ModifyDamage));
            UniqueLegendaryHelper.SetupLegendaryItems(config);
        }

        // Which rarity it rolls at comes from the list it is in.
        private static LegendaryInfo Sword(string id, string name, string description, int effectCount, params string[] guaranteed)
        {
            return new LegendaryInfo
            {
                ID = id,
                Name = name,
                Description = description,
                Requirements = new LegendaryRequirements { AllowedSkillTypes = new List<string> { "Swords" } },
                GuaranteedMagicEffects = guaranteed.Select(t => new GuaranteedMagicEffect { Type = t }).ToList(),
                GuaranteedEffectCount = effectCount,
                SelectionWeight = 1
            };
        }

        private static ItemInfoConfig LoadItemInfo()
        {
            string path = Path.Combine(Paths.ConfigPath, "EpicLoot", "iteminfo.json");
            if (File.Exists(path))
            {
                Log.LogInfo("Item info read from " + path);
                return JsonSerializer.Deserialize<ItemInfoConfig>(File.ReadAllText(path), EpicLootJson.Options);
            }
            return JsonSerializer.Deserialize<ItemInfoConfig>(DefaultItemInfo, EpicLootJson.Options);
        }

        // Awake runs once, so each game method is patched once.
        private void ApplyPatches()
        {
            // EpicLoot patches every Harmony class in its assembly; this stub patches only these
            // six methods, so other effects get no game hooks.
            var harmony = new Harmony(Guid);
            Patch(harmony, typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) }, typeof(Throwable_Humanoid_StartAttack_Patch), "Prefix", null);
            Patch(harmony, typeof(Attack), "ProjectileAttackTriggered", Type.EmptyTypes, typeof(Throwable_Attack_ProjectileAttackTriggered_Patch), "Prefix", "Postfix");
            Patch(harmony, typeof(Attack), "FireProjectileBurst", Type.EmptyTypes, typeof(Throwable_Attack_FireProjectileBurst_Patch), null, "Postfix");
            Patch(harmony, typeof(Projectile), "OnHit", new[] { typeof(UnityEngine.Collider), typeof(UnityEngine.Vector3), typeof(bool), typeof(UnityEngine.Vector3) },
                typeof(Throwable_Projectile_HitData_Patch), "RestoreToolTier", null);
            Patch(harmony, typeof(Projectile), "SpawnOnHit", new[] { typeof(UnityEngine.GameObject), typeof(UnityEngine.Collider) },
                typeof(RecallWeapon_Projectile_SpawnOnHit_Patch), "IssueItemRecall", null);
            Patch(harmony, typeof(Projectile), "LateUpdate", Type.EmptyTypes, typeof(RecallWeapon_Projectile_SpawnOnHit_Patch), null, "Projectile_LateUpdate_Postfix");
            Log.LogInfo("Patched " + harmony.GetPatchedMethods().Count() + " game methods for Throwable and RecallWeapon");
        }

        private static void Patch(Harmony harmony, Type type, string name, Type[] parameters, Type patches, string prefix, string postfix)
        {
            harmony.Patch(AccessTools.Method(type, name, parameters), prefix: prefix == null ? null : new HarmonyMethod(patches, prefix), postfix: postfix == null ? null : new HarmonyMethod(patches, postfix));
        }

        private static void Enchant(string[] args)
        {
            const string usage = "Usage: enchant <item prefab> <rarity>, rarity one of Magic, Rare, Epic, Legendary, Mythic, Ancient";
            global::Console console = global::Console.instance;
            if (args.Length < 2 || !Enum.TryParse(args[1], true, out ItemRarity rarity) || !Enum.IsDefined(typeof(ItemRarity), rarity))
            {
                console.Print(usage);
                return;
            }
            Player player = Player.m_localPlayer;
            // An equipped copy wins over one in the bag.
            ItemDrop.ItemData item = player == null ? null : player.GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab != null && string.Equals(i.m_dropPrefab.name, args[0], StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(i => i.m_equipped).FirstOrDefault();
            if (item == null)
            {
                console.Print("No " + args[0] + " in the inventory. " + usage);
                return;
            }
            MagicItem magicItem = LootRoller.RollMagicItem(rarity, item, 0f, 1f);
            item.SaveMagicItem(magicItem);
            string effects = string.Join(", ", magicItem.Effects.Select(e => e.EffectType + " " + e.EffectValue.ToString("0.##", CultureInfo.InvariantCulture)));
            console.Print("Enchanted " + Localization.instance.Localize(item.m_shared.m_name) + " (" + item.m_dropPrefab.name + ") as " + rarity +
                          " '" + magicItem.DisplayName + "'" + (magicItem.LegendaryID != null ? ", LegendaryID " + magicItem.LegendaryID : "") + ": " + effects);
        }
    }
}
