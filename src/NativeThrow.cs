/*
 * Makes EpicLoot's own throw and recall code treat the mod's sword as a magic item that has the
 * Throwable and RecallWeapon effects, but only while one of the listed EpicLoot handlers is
 * running. Init wraps each handler in an Enter prefix and a Leave finalizer, which raise and lower
 * a shared depth counter. It then postfixes EpicLoot's IsMagic, GetMagicItem and HasMagicEffect
 * extensions and prefixes MagicItem.HasEffect. While the counter is zero, every hook returns
 * without changing anything. Inside a handler, the extension hooks record in _lastWasOurs whether
 * the queried item is ours and hand out one shared placeholder MagicItem, which HasEffectPrefix
 * later recognises.
 */
using System;
using System.Linq;
using EpicLoot;
using HarmonyLib;

namespace VorpalBlade
{
    /// <summary>
    /// Vorpal gets the native EpicLoot Throwable and Recall behaviors without copying EpicLoot.
    /// We only tag the sword while EpicLoot invokes its own handlers, then let IsMagic/GetMagicItem/
    /// HasEffect see that tag. No request is stored globally and no recall is queued by us.
    /// </summary>
    internal static class NativeThrow
    {
        /// <summary>
        /// Depth of nested scoped handlers currently running. Any value above zero lets the result
        /// hooks rewrite answers.
        /// </summary>
        private static int _scope;
        /// <summary>
        /// Rewritten by every Note call inside a scope, and cleared when the outermost scope ends.
        /// It lets HasEffectPrefix answer for a MagicItem that was fetched for our sword but is not
        /// the placeholder.
        /// </summary>
        private static bool _lastWasOurs;
        /// <summary>
        /// One empty MagicItem shared by every query about our sword; HasEffectPrefix recognises it
        /// by reference, not by content.
        /// </summary>
        private static MagicItem _fake;

        internal static void Init(Harmony harmony)
        {
            // Created before any patch is applied, so the postfixes never hand out null in place
            // of the placeholder.
            _fake = new MagicItem();

            var hooked = 0;
            foreach (var target in ScopedMethods)
            {
                var type = AccessTools.TypeByName(target.Type);
                var method = type != null ? AccessTools.Method(type, target.Method) : null;
                // A missing handler is logged and skipped so the rest are still scoped; the final
                // log reports found versus listed.
                if (method == null)
                {
                    Plugin.Log.LogWarning($"[Vorpal] Native throw: EpicLoot {target.Type}.{target.Method} not found (EpicLoot changed?)");
                    continue;
                }
                // Priority.First makes Enter run before other prefixes on the same handler. A
                // finalizer runs even when the handler throws, so the counter still comes back
                // down.
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(NativeThrow), nameof(Enter)) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(NativeThrow), nameof(Leave)));
                hooked++;
            }

            var covered = 0;
            var progressionFix = 0;
            foreach (var target in OptionalScopedMethods)
            {
                var type = AccessTools.TypeByName(target.Type);
                // The type resolves only when that other mod is loaded. progressionFix counts the
                // resolved types, so the coverage line is logged only if at least one type
                // resolved.
                if (type == null) continue;
                progressionFix++;
                var method = AccessTools.Method(type, target.Method);
                if (method == null)
                {
                    Plugin.Log.LogWarning($"[Vorpal] Native throw: {target.Type}.{target.Method} not found (Progression Fix changed?) - recall may not return");
                    continue;
                }
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(NativeThrow), nameof(Enter)) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(NativeThrow), nameof(Leave)));
                covered++;
            }
            if (progressionFix > 0)
                Diag.Log($"Native recall: {covered}/{OptionalScopedMethods.Length} EpicLoot Progression Fix recall hooks covered");

            var extensions = typeof(ItemDataExtensions);
            foreach (var method in AccessTools.GetDeclaredMethods(extensions).Where(m => m.Name == "IsMagic"))
            {
                var parameters = method.GetParameters();
                // The one-parameter overload returns only a bool; the other overload also has an
                // out MagicItem, which needs the postfix that can fill it.
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(NativeThrow),
                    parameters.Length == 1 ? nameof(IsMagicPostfix) : nameof(IsMagicOutPostfix)));
            }

            harmony.Patch(AccessTools.Method(extensions, "GetMagicItem", new[] { typeof(ItemDrop.ItemData) }),
                postfix: new HarmonyMethod(typeof(NativeThrow), nameof(GetMagicItemPostfix)));

            foreach (var method in AccessTools.GetDeclaredMethods(extensions).Where(m => m.Name == "HasMagicEffect"))
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(NativeThrow), nameof(HasMagicEffectPostfix)));

            foreach (var method in AccessTools.GetDeclaredMethods(typeof(MagicItem)).Where(m => m.Name == "HasEffect"))
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(NativeThrow), nameof(HasEffectPrefix)));

            Plugin.Log.LogInfo($"[Vorpal] Native throw + recall enabled through EpicLoot ({hooked}/{ScopedMethods.Length} EpicLoot hooks found).");
        }

        private static bool Wanted(string effectType) =>
            effectType == MagicEffectType.Throwable || effectType == MagicEffectType.RecallWeapon;

        private static void Enter() => _scope++;

        private static Exception Leave(Exception __exception)
        {
            // Clamped so that an unmatched Leave cannot push the counter below zero.
            _scope = Math.Max(0, _scope - 1);
            if (_scope == 0) _lastWasOurs = false;
            return __exception;
        }

        /// <summary>
        /// The assignment's value is returned, so each call both records the answer for
        /// HasEffectPrefix and gives it back.
        /// </summary>
        private static bool Note(ItemDrop.ItemData item) => _lastWasOurs = Diag.IsOurs(item);

        private static void IsMagicPostfix(ItemDrop.ItemData itemData, ref bool __result)
        {
            if (_scope == 0) return;
            // Only a false result is raised to true; a genuine answer is never lowered.
            if (Note(itemData) && !__result) __result = true;
        }

        private static void IsMagicOutPostfix(ItemDrop.ItemData itemData, ref MagicItem magicItem, ref bool __result)
        {
            if (_scope == 0) return;
            if (Note(itemData) && !__result)
            {
                __result = true;
                magicItem = _fake;
            }
        }

        private static void GetMagicItemPostfix(ItemDrop.ItemData itemData, ref MagicItem __result)
        {
            if (_scope == 0) return;
            if (Note(itemData) && __result == null) __result = _fake;
        }

        private static void HasMagicEffectPostfix(ItemDrop.ItemData itemData, string effectType, ref bool __result)
        {
            // Returning early on a true result skips Note, so _lastWasOurs keeps the value from
            // the previous query.
            if (_scope == 0 || __result) return;
            if (Note(itemData) && Wanted(effectType))
            {
                __result = true;
                Diag.Log($"Native {effectType} for {Diag.Label(itemData)}");
            }
        }

        private static bool HasEffectPrefix(MagicItem __instance, string effectType, ref bool __result)
        {
            // Returning true runs the original HasEffect. Only Throwable and RecallWeapon queries
            // made inside a scope are answered here.
            if (_scope == 0 || !Wanted(effectType)) return true;
            if (ReferenceEquals(__instance, _fake) || _lastWasOurs)
            {
                __result = true;
                Diag.Log($"Native {effectType} for our sword");
                return false;  // skip the original
            }
            return true;
        }

        /// <summary>
        /// Full type names resolved by AccessTools.TypeByName, paired with the method name to wrap
        /// in the scope.
        /// </summary>
        private static readonly (string Type, string Method)[] ScopedMethods =
        {
            ("EpicLoot.MagicItemEffects.Throwable_Humanoid_StartAttack_Patch", "Prefix"),
            ("EpicLoot.MagicItemEffects.Throwable_Attack_ProjectileAttackTriggered_Patch", "Prefix"),
            ("EpicLoot.MagicItemEffects.Throwable_Attack_ProjectileAttackTriggered_Patch", "Postfix"),
            ("EpicLoot.MagicItemEffects.Throwable_Attack_FireProjectileBurst_Patch", "Postfix"),
            ("EpicLoot.MagicItemEffects.Throwable_Projectile_HitData_Patch", "RestoreToolTier"),
            ("EpicLoot.MagicItemEffects.RecallWeapon_Projectile_SpawnOnHit_Patch", "IssueItemRecall"),
            ("EpicLoot.MagicItemEffects.RecallWeapon_Projectile_SpawnOnHit_Patch", "Projectile_LateUpdate_Postfix"),
        };

        /// <summary>
        /// Same shape as ScopedMethods; when a type here is absent, it is skipped without a
        /// warning.
        /// </summary>
        private static readonly (string Type, string Method)[] OptionalScopedMethods =
        {
            ("EpicLootProgressionFix.RecallPriority", "Reserve"),
            ("EpicLootProgressionFix.RecallRecovery", "TrackProjectile")
        };
    }
}
