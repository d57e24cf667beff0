/*
 * Console commands for testing the mod in a loaded world. They give swords or their materials,
 * write diagnostic reports, show the one-per-world Freyr's Vorpal Sword lock, and list sword stats
 * for balance work. Material amounts come from the same config specs and recipe data that Costs
 * applies, and each command checks for a loaded world before touching the player or the database.
 */
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace VorpalBlade
{
    /// <summary>
    /// Cheat convenience: vorpal_give [1|2|3|freyr|blood|lightning|nature].
    /// Numbers give the Vorpal Sword at that quality; a gem name gives the matching gem sword.
    /// </summary>
    internal class GiveCommand : ConsoleCommand
    {
        public override string Name => "vorpal_give";

        public override string Help =>
            "Give a sword. Usage: vorpal_give [1|2|3|freyr|blood|lightning|nature]  " +
            "(numbers = Vorpal Sword level; a given Freyr's has no world serial, so it is a duplicate and reverts within seconds)";

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("Load into a world first."); return; }

            // With no argument the command gives a level 1 Vorpal Sword.
            string arg = args.Length > 0 ? args[0].ToLowerInvariant() : "1";
            string prefab;
            int quality = 1;

            if (int.TryParse(arg, out var level))
            {
                prefab = "SwordVorpal";
                // Any number is clamped into the Vorpal range, so "0" gives level 1 and "9" gives
                // the top level.
                quality = Mathf.Clamp(level, 1, Plugin.VorpalMaxQuality);
            }
            else if (arg == "freyr")
            {
                prefab = "SwordFreyrsVorpal";
            }
            else
            {
                // Gem names match a gem's suffix, ignoring case; an unknown word prints the usage
                // instead.
                Variants.Gem gem = Variants.Gems.FirstOrDefault(g => g.Suffix.ToLowerInvariant() == arg);
                if (gem == null) { Console.instance.Print(Help); return; }
                prefab = gem.Prefab;
            }

            // Freyr's and gem swords are always given at quality 1. AddItem returns null when the
            // item cannot be added, and that decides the message.
            var item = player.GetInventory().AddItem(prefab, 1, quality, 0, 0L, "", false, false);
            Console.instance.Print(item != null ? $"Gave {prefab} L{quality}." : "Inventory full or item missing - check LogOutput.log.");
            Diag.Log($"vorpal_give {prefab} L{quality}: {(item != null ? "ok" : "FAILED")}");
        }
    }

    /// <summary>
    /// Cheat convenience: vorpal_mats [1|2|3|freyr|gems] gives the materials for crafting or
    /// upgrading: the configured cost for that level, everything, or the gem recipes'
    /// materials. Swords themselves are never given - use vorpal_give for those.
    /// </summary>
    internal class MatsCommand : ConsoleCommand
    {
        public override string Name => "vorpal_mats";

        public override string Help =>
            "Give materials. Usage: vorpal_mats [1|2|3|freyr|gems]  (blank = everything; swords themselves are not given, use vorpal_give)";

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("Load into a world first."); return; }

            string which = args.Length > 0 ? args[0].ToLowerInvariant() : "all";
            // Any word outside this list prints the usage and gives nothing.
            if (!new[] { "all", "1", "2", "3", "freyr", "gems" }.Contains(which)) { Console.instance.Print(Help); return; }
            var inv = player.GetInventory();
            bool failed = false;

            // Captures the inventory and the shared failure flag, and logs every grant. Any of the
            // mod's own swords is skipped, so a Freyr cost of "SwordVorpal:1, X:3" gives only X
            // x3.
            void Give(string label, string prefab, int amount)
            {
                if (Diag.IsOurPrefabName(prefab)) return; // our own swords are never given
                bool ok = inv.AddItem(prefab, amount, 1, 0, 0L, "", false, false) != null;
                // Once any grant fails the flag stays set, which changes the final message.
                failed |= !ok;
                Diag.Log($"vorpal_mats {label} {prefab} x{amount}: " +
                         (ok ? "ok" : "FAILED (full inventory or bad prefab name)"));
            }

            // "all" gives the spec of every level one after another, so the amounts add up. A
            // number gives only the spec that SpecFor picks for that quality.
            for (int q = 1; q <= Plugin.VorpalMaxQuality; q++)
                if (which == "all" || which == q.ToString())
                    foreach (var kv in Costs.Parse(Costs.SpecFor(q)))
                        Give($"L{q}", kv.Key, kv.Value);

            // Only the Freyr craft cost is given; its upgrade cost is not.
            if (which == "all" || which == "freyr")
                foreach (var kv in Costs.Parse(Plugin.FreyrCost.Value))
                    Give("freyr", kv.Key, kv.Value);

            // Gem materials are read from the gem recipes' requirements in ObjectDB rather than
            // from config, using each requirement's base amount.
            if (which == "all" || which == "gems")
            {
                ObjectDB db = ObjectDB.instance;
                if (db != null)
                    foreach (Recipe r in db.m_recipes.Where(r => r?.m_item != null && Variants.PrefabNames.Contains(r.m_item.name)))
                        foreach (var req in r.m_resources.Where(q => q.m_resItem != null))
                            Give(r.m_item.name, req.m_resItem.name, req.m_amount);
            }

            // The message reports a failure if any single grant failed.
            Console.instance.Print(failed ? $"Some materials ({which}) could not be given: inventory full or bad prefab name." : $"Gave materials ({which}). See LogOutput.log for details.");
        }
    }

    /// <summary>vorpal_status writes the same diagnostic dump as the debug load.</summary>
    internal class StatusCommand : ConsoleCommand
    {
        public override string Name => "vorpal_status";
        public override string Help => "Write a full status report to LogOutput.log.";

        public override void Run(string[] args)
        {
            // Then dumps the hierarchy of each of the mod's prefabs, passing null when ObjectDB is
            // not loaded.
            Diag.DumpStatus("vorpal_status command");
            foreach (string p in Diag.AllOurPrefabs())
                Diag.DumpHierarchy(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(p) : null, p);
            // The status report is written only when Diag.On is set, and the printed message says
            // which case applied.
            Console.instance.Print(Diag.On ? "Status written to LogOutput.log." : "Nothing written: set VerboseLogging = true for the status report.");
        }
    }

    /// <summary>
    /// vorpal_lock shows the world's one Freyr's Vorpal Sword lock:
    /// the world's serials, what your client knows about the server, and which of your held
    /// Freyr's swords is the true one. "reset" (host only, for testing) clears the world key,
    /// so every existing Freyr's Vorpal Sword becomes a duplicate.
    /// </summary>
    internal class LockCommand : ConsoleCommand
    {
        public override string Name => "vorpal_lock";
        public override string Help => "Show the world's one Freyr's Vorpal Sword lock. Usage: vorpal_lock [reset]  (reset: test only, world host only)";

        public override void Run(string[] args)
        {
            if (ZNet.instance == null || ZoneSystem.instance == null) { Console.instance.Print("Load into a world first."); return; }

            // "reset" is checked before anything else; only the server may remove the world key,
            // and nothing more is shown afterwards.
            if (args.Length > 0 && args[0].ToLowerInvariant() == "reset")
            {
                if (!ZNet.instance.IsServer()) { Console.instance.Print("Only the world's host can reset (test only)."); return; }
                ZoneSystem.instance.RemoveGlobalKey("freyrsvorpal_serial");
                Console.instance.Print("Lock cleared. Every existing Freyr's Vorpal Sword is now a duplicate and will revert.");
                Plugin.Log.LogInfo("[Vorpal] vorpal_lock reset: world lock cleared (test command).");
                return;
            }

            Player player = Player.m_localPlayer;
            // Each carried Freyr's sword is listed with its serial, or "none", and whether OnlyOne
            // counts it as the current one.
            string carried = player == null ? "" : string.Join(", ", player.GetInventory().GetAllItems()
                .Where(Diag.IsFreyr).Select(i => $"{Diag.Label(i)} serial {OnlyOne.SerialOf(i) ?? "none"}{(OnlyOne.IsCurrent(i) ? " (true)" : " (duplicate)")}"));
            // The view compares the number of world serials with OnlyOne.Max, then adds what this
            // client knows about the server.
            var serials = OnlyOne.WorldSerials();
            string view = $"World: {serials.Count} of {OnlyOne.Max} forged ({OnlyOne.Describe(serials)})" +
                          $"{(serials.Count < OnlyOne.Max ? ", one can be forged" : ", full")}. " +
                          $"Server={ZNet.instance.IsServer()}, " +
                          $"server has mod={OnlyOne.ServerHasMod}, keys received={OnlyOne.KeysReceived}, can judge={OnlyOne.CanJudge}. " +
                          $"Carried: {(carried.Length > 0 ? carried : "no Freyr's")}";
            Console.instance.Print(view);
            Plugin.Log.LogInfo("[Vorpal] vorpal_lock: " + view);
        }
    }

    /// <summary>
    /// Balance-tuning readout: writes every melee sword's damage, block power and parry bonus
    /// per quality level - vanilla ones first, then the Vorpal swords and gem variants for
    /// contrast.
    /// </summary>
    internal class SwordsCommand : ConsoleCommand
    {
        public override string Name => "vorpal_swords";
        public override string Help => "Write every vanilla sword's damage, block and parry per level to LogOutput.log, with the Vorpal swords for comparison.";

        /// <summary>
        /// A prefab that Jotunn's ModQuery does not report as added by a mod counts as vanilla, and
        /// so does any prefab whose query throws.
        /// </summary>
        private static bool IsVanilla(string prefab)
        {
            if (prefab == "SwordCheat") return false; // not a real comparison
            try { return Jotunn.Utils.ModQuery.GetPrefab(prefab) == null; }
            catch { return true; } // when the query fails, count it as vanilla
        }

        /// <summary>
        /// Only non-zero types are listed, but the total also adds the generic m_damage field, so
        /// it can exceed the listed parts.
        /// </summary>
        private static string Damage(HitData.DamageTypes d)
        {
            var parts = new System.Collections.Generic.List<string>();
            void Add(string n, float v) { if (v > 0f) parts.Add($"{n} {v:0.#}"); }
            Add("slash", d.m_slash); Add("blunt", d.m_blunt); Add("pierce", d.m_pierce);
            Add("fire", d.m_fire); Add("frost", d.m_frost); Add("lightning", d.m_lightning);
            Add("poison", d.m_poison); Add("spirit", d.m_spirit);
            float total = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
            return $"total {total:0.#} ({string.Join(", ", parts)})";
        }

        public override void Run(string[] args)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) { Console.instance.Print("Load into a world first."); return; }

            // Keeps only sword-skill weapons that are either the mod's or vanilla. Sorting on a
            // bool puts false first, so vanilla swords come before the mod's, each group ordered
            // by base slash damage.
            var swords = db.m_items.Where(i => i != null)
                .Select(i => new { name = i.name, drop = i.GetComponent<ItemDrop>() })
                .Where(x => x.drop != null && x.drop.m_itemData.IsWeapon() && x.drop.m_itemData.m_shared.m_skillType == Skills.SkillType.Swords)
                .Where(x => Diag.IsOurPrefabName(x.name) || IsVanilla(x.name))
                .OrderBy(x => Diag.IsOurPrefabName(x.name)) // vanilla first, ours after
                .ThenBy(x => x.drop.m_itemData.m_shared.m_damages.m_slash)
                .ToList();

            Plugin.Log.LogInfo($"[Vorpal] vorpal_swords: {swords.Count} swords (vanilla, then ours):");
            foreach (var x in swords)
            {
                var s = x.drop.m_itemData.m_shared;
                // Items with a maximum quality below 1 are still listed once.
                int maxQ = Mathf.Max(1, s.m_maxQuality);
                for (int q = 1; q <= maxQ; q++)
                {
                    var d = s.m_damages.Clone();
                    // Level q adds the per-level damages q-1 times: L1 is the base, and L3 is the
                    // base plus twice the per-level values. Block power scales the same way, while
                    // the parry multiplier is shown unscaled.
                    d.Add(s.m_damagesPerLevel, q - 1);
                    Plugin.Log.LogInfo($"[Vorpal]   {x.name} ({s.m_itemType}) L{q}: {Damage(d)}, block {s.m_blockPower + s.m_blockPowerPerLevel * (q - 1):0.#}, parry x{s.m_timedBlockBonus}");
                }
            }
            Console.instance.Print($"{swords.Count} swords written to LogOutput.log.");
        }
    }
}
