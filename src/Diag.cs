/*
 * Diagnostic logging for the mod's swords, all of it switched off unless the verbose config entry
 * is set. Diag's helpers decide whether an item is one of ours, format per-quality stats, and dump
 * prefab hierarchies, recipes and the local player's status to the plugin log. Harmony patches on
 * Humanoid.EquipItem, UnequipItem and BlockAttack, and on Character.Damage and ApplyDamage, call
 * those helpers only when the local player and one of our swords are involved. Equip and unequip
 * start a coroutine on the plugin instance that waits half a second before dumping status.
 * BlockLog passes the damage measured before a block from its prefix to its postfix through
 * Harmony's __state.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace VorpalBlade
{
    /// <summary>Verbose diagnostics: equip/unequip numbers, per-hit damage with skill attribution, applied and taken damage, blocks, status dumps and per-prefab dumps. Gated by Plugin.VerboseLogging.</summary>
    internal static class Diag
    {
        /// <summary>
        /// While the config entry is still null, On is false, so any call made before config setup
        /// logs nothing instead of throwing.
        /// </summary>
        internal static bool On => Plugin.VerboseLogging != null && Plugin.VerboseLogging.Value;

        internal static void Log(string msg)
        {
            // Every message gets the "[Vorpal] " prefix here; the full dumps build that prefix
            // into their own text instead.
            if (On) Plugin.Log.LogInfo("[Vorpal] " + msg);
        }

        /// <summary>True for both base swords and every variant prefab.</summary>
        internal static bool IsOurPrefabName(string prefab) =>
            prefab == "SwordVorpal" || prefab == "SwordFreyrsVorpal" || Variants.PrefabNames.Contains(prefab);

        /// <summary>
        /// An item matches either by its drop prefab name or by its shared localization token, so
        /// an item whose m_dropPrefab is null can still be recognised.
        /// </summary>
        internal static bool IsVorpal(ItemDrop.ItemData item) =>
            item != null && ((item.m_dropPrefab != null && item.m_dropPrefab.name == "SwordVorpal")
                || (item.m_shared != null && item.m_shared.m_name == "$item_vorpalsword"));

        /// <summary>
        /// Variant prefabs are classified only here and not in IsVorpal, so IsOurs covers both base
        /// swords and every variant.
        /// </summary>
        internal static bool IsFreyr(ItemDrop.ItemData item) =>
            item != null && ((item.m_dropPrefab != null && (item.m_dropPrefab.name == "SwordFreyrsVorpal"
                                                            || Variants.PrefabNames.Contains(item.m_dropPrefab.name)))
                || (item.m_shared != null && item.m_shared.m_name == "$item_freyrsvorpalsword"));

        internal static bool IsOurs(ItemDrop.ItemData item) => IsVorpal(item) || IsFreyr(item);

        /// <summary>
        /// Falls back to the shared token when there is no drop prefab, giving for example
        /// "SwordVorpal L3".
        /// </summary>
        internal static string Label(ItemDrop.ItemData item) =>
            item != null ? $"{(item.m_dropPrefab?.name ?? item.m_shared.m_name)} L{item.m_quality}" : "nothing";

        internal static ItemDrop.ItemData RightItem(Humanoid h)
        {
            if (h == null) return null;
            // m_rightItem is read by field name through Traverse; a null humanoid yields null
            // rather than an exception.
            return Traverse.Create(h).Field<ItemDrop.ItemData>("m_rightItem").Value;
        }

        internal static bool LocalHolding(out ItemDrop.ItemData item)
        {
            // With no local player, item is set to null and IsOurs(null) is false, so callers
            // should use the out value only when this returns true.
            item = Player.m_localPlayer != null ? RightItem(Player.m_localPlayer) : null;
            return IsOurs(item);
        }

        /// <summary>
        /// Prepends each ancestor in turn, so "blade" under "attach" under "SwordVorpal" becomes
        /// "SwordVorpal/attach/blade".
        /// </summary>
        internal static string Path(Transform t)
        {
            var sb = new StringBuilder(t.name);
            for (var p = t.parent; p != null; p = p.parent) sb.Insert(0, p.name + "/");
            return sb.ToString();
        }

        /// <summary>Indented hierarchy of a prefab with component names, active state, and material/shader info.</summary>
        internal static void DumpHierarchy(GameObject go, string label)
        {
            if (!On || go == null) return;
            var sb = new StringBuilder($"[Vorpal] Hierarchy of {label} ({go.name}):\n");
            // Passing true includes inactive children, which are then marked "(inactive)" in the
            // output.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                var depth = 0;
                // Depth counts the parent steps up to go, so go itself has depth 0 and its direct
                // children have depth 1; each level indents two spaces.
                for (var p = t; p != go.transform; p = p.parent) depth++;
                // Transform is left out because every object has one, and null entries, which come
                // from missing scripts, are skipped.
                var comps = string.Join(", ", t.GetComponents<Component>().Where(c => c != null && !(c is Transform)).Select(c => c.GetType().Name));
                sb.Append(new string(' ', depth * 2)).Append("- ").Append(t.name)
                    .Append(t.gameObject.activeSelf ? "" : " (inactive)").Append(" [").Append(comps).Append("]\n");
                var r = t.GetComponent<Renderer>();
                if (r == null) continue;
                // sharedMaterials is used so that the dump does not create per-renderer material
                // copies.
                foreach (var m in r.sharedMaterials)
                {
                    // Null material slots are still listed, so the number of slots in the dump
                    // stays correct.
                    if (m == null) { sb.Append(new string(' ', depth * 2 + 4)).Append("material: null\n"); continue; }
                    sb.Append(new string(' ', depth * 2 + 4))
                        .Append($"material '{m.name}' shader '{m.shader?.name}' _EmissionColor={m.HasProperty("_EmissionColor")}")
                        .Append(m.HasProperty("_Color") ? $" _Color={m.GetColor("_Color")}" : "")
                        .Append(m.HasProperty("_EmissionColor") ? $" emission={m.GetColor("_EmissionColor")}" : "")
                        .Append(" keywords=[" + string.Join(" ", m.shaderKeywords) + "]\n");
                }
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>Logs whether an effect prefab a plugin references actually exists, and lists candidates when it doesn't.</summary>
        internal static void CheckEffectPrefab(string name, params string[] hints)
        {
            if (!On) return;
            try
            {
                // A name found through Jotunn's PrefabManager ends the check early.
                if (PrefabManager.Instance.GetPrefab(name) != null)
                {
                    Log($"Effect prefab '{name}': found");
                    return;
                }
                // Candidate names come from the ZNetScene prefab list when a scene exists, and
                // otherwise from every loaded root GameObject. They are kept only if they start
                // with fx_ or vfx_ and contain at least one hint, ignoring case. The list is then
                // deduplicated, sorted and cut to 40 names. With no hints, Any is false, so the
                // list is empty.
                var candidates = (ZNetScene.instance != null
                        ? ZNetScene.instance.m_prefabs.Where(p => p != null).Select(p => p.name)
                        : UnityEngine.Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null).Select(g => g.name))
                    .Where(n => (n.StartsWith("fx_") || n.StartsWith("vfx_")) && hints.Any(h => n.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0))
                    .Distinct().OrderBy(n => n).Take(40).ToList();
                Log($"Effect prefab '{name}': NOT FOUND. Candidates: {(candidates.Count > 0 ? string.Join(", ", candidates) : "none")}");
            }
            catch (Exception e) { Log("Effect prefab check failed: " + e.Message); }
        }

        internal static string StatsAt(ItemDrop.ItemData.SharedData s, int q)
        {
            // Quality is 1-based, and level counts the upgrades above the first. For example,
            // slash 50 with 6 per level at q=3 gives 50 + 6×2 = 62.
            var level = q - 1;
            var d = s.m_damages;
            // Only damage types with a positive base value are appended, and they are shown
            // without per-level scaling. Slash and spirit are always printed, even when zero.
            var extra = string.Join("", new (string Name, float Value)[]
                    { ("fire", d.m_fire), ("frost", d.m_frost), ("lightning", d.m_lightning), ("poison", d.m_poison), ("blunt", d.m_blunt), ("pierce", d.m_pierce) }
                .Where(x => x.Value > 0).Select(x => $", {x.Name} {x.Value}"));
            // Block power scales with level in the same way as slash; the parry multiplier does
            // not scale.
            return $"L{q}: slash {d.m_slash + s.m_damagesPerLevel.m_slash * level}, " +
                   $"spirit {d.m_spirit + s.m_damagesPerLevel.m_spirit * level}{extra}, " +
                   $"block {s.m_blockPower + s.m_blockPowerPerLevel * level}, parry x{s.m_timedBlockBonus}";
        }

        /// <summary>Recipes that produce our items, dumped with their resources and station.</summary>
        internal static void DumpRecipes()
        {
            if (!On || ObjectDB.instance == null) return;
            // Costs.IsOurRecipe decides which recipes appear here. A resource with no item prints
            // as MISSING ITEM rather than throwing.
            foreach (var r in ObjectDB.instance.m_recipes.Where(Costs.IsOurRecipe))
            {
                var resources = string.Join(", ", r.m_resources.Select(x =>
                    $"{(x.m_resItem != null ? x.m_resItem.name : "MISSING ITEM")} x{x.m_amount} (+{x.m_amountPerLevel}/lvl)"));
                Log($"Recipe {r.name} -> {r.m_item.name}: station '{(r.m_craftingStation != null ? r.m_craftingStation.name : "NONE")}' " +
                    $"level {r.m_minStationLevel}, upgradeOnly={r.m_noCraftOnlyUpgrade}, enabled={r.m_enabled}, needs: {resources}");
            }
        }

        /// <summary>
        /// Lists the two base swords first, then the variants; DumpStatus walks the names in this
        /// order.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<string> AllOurPrefabs() =>
            new[] { "SwordVorpal", "SwordFreyrsVorpal" }.Concat(Variants.PrefabNames);

        /// <summary>One-block status dump: stats at every quality, what's held, the visual in hand and on the back.</summary>
        internal static void DumpStatus(string reason)
        {
            if (!On) return;
            var player = Player.m_localPlayer;
            var sb = new StringBuilder($"[Vorpal] Status ({reason}):\n");
            foreach (var name in AllOurPrefabs())
            {
                // ObjectDB may not exist yet, for example at the main menu; every name then
                // reports "not in ObjectDB!".
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                var shared = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared : null;
                if (shared == null) { sb.Append($"  {name}: not in ObjectDB!\n"); continue; }
                // Writes one line per quality, from 1 up to m_maxQuality inclusive.
                for (var q = 1; q <= shared.m_maxQuality; q++) sb.Append("  " + name + " ").Append(StatsAt(shared, q)).Append('\n');
            }
            if (player != null)
            {
                var held = RightItem(player);
                sb.Append($"  Right hand: {(held != null ? held.m_shared.m_name + " Q" + held.m_quality + " dur " + held.m_durability.ToString("0") : "empty")}\n");
                sb.Append($"  Body armor: {player.GetBodyArmor():0.#}\n");
                sb.Append($"  Blocking skill: {player.GetSkillLevel(Skills.SkillType.Blocking):0.#} (includes buff if active)\n");
                var effects = player.GetSEMan().GetStatusEffects().Select(e => e.name);
                sb.Append("  Status effects: " + string.Join(", ", effects) + "\n");
                var visual = player.GetComponent<VisEquipment>();
                if (visual != null)
                {
                    // Both instance fields are private and are read by name. The glow flag is true
                    // when the in-hand instance carries a GlowMarker.
                    var front = Traverse.Create(visual).Field<GameObject>("m_rightItemInstance").Value;
                    var back = Traverse.Create(visual).Field<GameObject>("m_rightBackItemInstance").Value;
                    sb.Append($"  Visual in hand: {(front != null ? front.name + " glow=" + (front.GetComponent<GlowMarker>() != null) : "none")}, on back: {(back != null ? back.name : "none")}\n");
                }
            }
            Plugin.Log.LogInfo(sb.ToString());
            // The recipe dump follows as separate log lines and checks On and ObjectDB again on
            // its own.
            DumpRecipes();
        }

        /// <summary>The vanilla thrown spear's trajectory numbers.</summary>
        internal static void LogThrowNumbers()
        {
            if (!On) return;
            try
            {
                // The null-conditionals turn a missing ObjectDB, prefab or ItemDrop into a null
                // result, which is logged as "not found".
                var secondary = ObjectDB.instance?.GetItemPrefab("SpearFlint")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack;
                if (secondary == null) { Log("Throw numbers: SpearFlint not found"); return; }
                var projectile = secondary.m_attackProjectile != null ? secondary.m_attackProjectile.GetComponent<Projectile>() : null;
                // Speed and accuracy are printed as min-max ranges. Gravity and lifetime appear
                // only when the projectile prefab has a Projectile component.
                Log($"Throw (SpearFlint secondary): projectile '{secondary.m_attackProjectile?.name}', speed {secondary.m_projectileVelMin}-{secondary.m_projectileVel}, " +
                    $"accuracy {secondary.m_projectileAccuracyMin}-{secondary.m_projectileAccuracy}, stamina {secondary.m_attackStamina}" +
                    (projectile != null ? $", gravity {projectile.m_gravity}, lifetime {projectile.m_ttl}s" : ""));
            }
            catch (Exception e) { Log("Throw numbers unavailable: " + e.Message); }
        }

        /// <summary>Delayed status dump: gives the visual a moment to finish updating.</summary>
        internal static IEnumerator DelayedStatus(string reason)
        {
            // The half-second wait lets the equipment visual update before the in-hand and back
            // instances are read.
            yield return new WaitForSeconds(0.5f);
            DumpStatus(reason);
        }
    }

    /// <summary>Logs equip results for our swords. Postfix on Humanoid.EquipItem.</summary>
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class EquipLog
    {
        /// <summary>
        /// __result is EquipItem's return value, so failed equips are logged as well, with result
        /// False.
        /// </summary>
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!Diag.On || __instance != Player.m_localPlayer || !Diag.IsOurs(item)) return;
            Diag.Log($"Equipped {Diag.Label(item)} (result {__result}). {Diag.StatsAt(item.m_shared, item.m_quality)}");
            var custom = item.m_customData;
            // Empty or null custom data is reported as not enchanted. Values longer than 300
            // characters are cut to their first 300 and followed by "...".
            Diag.Log(custom == null || custom.Count == 0
                ? "Item custom data: none (not enchanted)"
                : "Item custom data: " + string.Join("; ", custom.Select(kv => kv.Key + " = " + (kv.Value != null && kv.Value.Length > 300 ? kv.Value.Substring(0, 300) + "..." : kv.Value))));
            // The coroutine runs on Plugin.Instance, so the delayed dump depends on that
            // MonoBehaviour staying active.
            Plugin.Instance.StartCoroutine(Diag.DelayedStatus("after equip"));
        }
    }

    /// <summary>
    /// Mirrors EquipLog for unequipping; it has no result flag, but it triggers the same delayed
    /// status dump.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class UnequipLog
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!Diag.On || __instance != Player.m_localPlayer || !Diag.IsOurs(item)) return;
            Diag.Log($"Unequipped {Diag.Label(item)}");
            Plugin.Instance.StartCoroutine(Diag.DelayedStatus("after unequip"));
        }
    }

    /// <summary>Logs hits dealt by the local player holding either weapon: base numbers and the skill the hit will raise.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class HitLog
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // The prefix runs before vanilla Damage, so the numbers are from before resistances.
            // The weapon check reads what the right hand holds now, not which weapon made the hit.
            if (!Diag.On || hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
            if (!Diag.LocalHolding(out var item)) return;
            Diag.Log($"HIT {__instance.m_name} (lvl {__instance.GetLevel()}): slash {hit.m_damage.m_slash:0.#}, spirit {hit.m_damage.m_spirit:0.#}, " +
                $"total {hit.GetTotalDamage():0.#}, skill raise type {hit.m_skill}, Q{item.m_quality}, durability {item.m_durability:0}");
        }
    }

    /// <summary>Logs what actually gets applied after resistances, and damage taken by the player.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class ApplyLog
    {
        /// <summary>
        /// A hit by the local player while holding one of our swords is logged as APPLIED and
        /// returns at once, so a self-hit is never also logged as TOOK.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, HitData.DamageModifier mod)
        {
            if (!Diag.On || hit == null) return;
            var attacker = hit.GetAttacker();
            if (attacker == Player.m_localPlayer && Diag.LocalHolding(out _))
            {
                // Health is read in a prefix, so it is the value before this damage is subtracted.
                Diag.Log($"APPLIED to {__instance.m_name}: {hit.GetTotalDamage():0.#} (modifier {mod}), target HP {__instance.GetHealth():0}/{__instance.GetMaxHealth():0}");
                return;
            }
            // Damage taken is logged only while the local player holds one of our swords.
            if (__instance == Player.m_localPlayer && Diag.LocalHolding(out _))
            {
                Diag.Log($"TOOK {hit.GetTotalDamage():0.#} from {(attacker != null ? attacker.m_name : "?")} (modifier {mod}), armor {Player.m_localPlayer.GetBodyArmor():0.#}, HP {__instance.GetHealth():0}");
            }
        }
    }

    /// <summary>Logs every block with either weapon (prefix/postfix around vanilla BlockAttack) so damage reduction per level can be verified.</summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class BlockLog
    {
        /// <summary>
        /// This runs even when logging is off. It stores the blockable damage before vanilla
        /// BlockAttack changes the hit, and uses 0 for a null hit.
        /// </summary>
        private static void Prefix(Humanoid __instance, HitData hit, out float __state)
        {
            __state = hit != null ? hit.GetTotalBlockableDamage() : 0f;
        }

        private static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result, float __state)
        {
            if (!Diag.On || __instance != Player.m_localPlayer) return;
            // GetCurrentBlocker is a private method called through Traverse. Its result may be a
            // shield or no item, so only blocks made with our swords get past the next check.
            var blocker = Traverse.Create(__instance).Method("GetCurrentBlocker").GetValue<ItemDrop.ItemData>();
            if (!Diag.IsOurs(blocker)) return;
            // Block power uses the same formula as StatsAt. For example, base 20 with 5 per level
            // at Q3 gives 20 + 5×2 = 30.
            Diag.Log($"BLOCK vs {(attacker != null ? attacker.m_name : "?")}: blocked={__result}, blockable before {__state:0.#}, after {hit.GetTotalBlockableDamage():0.#}, " +
                $"blocker {blocker.m_shared.m_name} Q{blocker.m_quality} blockPower {blocker.m_shared.m_blockPower + blocker.m_shared.m_blockPowerPerLevel * (blocker.m_quality - 1):0.#}, " +
                $"blocking skill {__instance.GetSkillLevel(Skills.SkillType.Blocking):0.#}");
        }
    }
}
