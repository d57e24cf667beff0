using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace VorpalBlade
{
    // The "Fights on Its Own" effect: a thrown sword carrying it strikes every other enemy within the
    // effect's rolled radius as it hits, for part of the throw's damage. The splash damage fraction and
    // the impact effect prefab are config-driven (see Plugin.cs).
    internal static class FightsOnItsOwn
    {
        public const string EffectType = "FreyrFightsOnItsOwn";
        public const string DisplayToken = "$mod_freyrsvorpal_me_fightsonitsown_display";
        public const string DescToken = "$mod_freyrsvorpal_me_fightsonitsown_desc";

        // Registers the effect with EpicLoot; the rolled value is the splash radius per rarity.
        internal static void RegisterEffect()
        {
            // The rolled value is the radius in metres. Legendary rolls 3 to 4 in steps of 0.5,
            // giving 3, 3.5 or 4; Mythic gives 4 to 5 and Ancient 5 to 6.
            string effectJson =
                "{\"Type\":\"FreyrFightsOnItsOwn\"," +
                "\"DisplayText\":\"$mod_freyrsvorpal_me_fightsonitsown_display\"," +
                "\"Description\":\"$mod_freyrsvorpal_me_fightsonitsown_desc\"," +
                "\"CanBeAugmented\":false,\"CanBeDisenchanted\":false,\"CanBeRunified\":false," +
                "\"SelectionWeight\":0," +
                "\"Requirements\":{\"AllowedItemNames\":[\"$item_vorpalsword\",\"$item_freyrsvorpalsword\"]," +
                "\"AllowedRarities\":[\"Legendary\",\"Mythic\",\"Ancient\"]}," +
                "\"ValuesPerRarity\":{" +
                "\"Legendary\":{\"MinValue\":3,\"MaxValue\":4,\"Increment\":0.5}," +
                "\"Mythic\":{\"MinValue\":4,\"MaxValue\":5,\"Increment\":0.5}," +
                "\"Ancient\":{\"MinValue\":5,\"MaxValue\":6,\"Increment\":0.5}}}";
            // This references EpicLoot types directly. It must only be reached through the
            // NoInlining wrapper after the EpicLoot.API check.
            string key = EpicLoot.API.AddMagicEffect(effectJson);
            if (key == null)
                Plugin.Log.LogWarning("[Vorpal] EpicLoot rejected the 'Fights on Its Own' effect. JSON: " + effectJson);
            else
                Diag.Log("Registered EpicLoot effect " + EffectType + " (key " + key + ")");
        }

        internal static void Init(Harmony harmony)
        {
            // Projectile.Setup knows the thrown item and its owner; the OnHit pair does the splash.
            MethodInfo setup = AccessTools.Method(typeof(Projectile), "Setup");
            // Setup records which shots splash. The OnHit prefix and postfix pair reads the damage
            // and applies the splash.
            harmony.Patch(setup, postfix: new HarmonyMethod(typeof(FightsOnItsOwn), nameof(SetupPostfix)));
            harmony.Patch(AccessTools.Method(typeof(Projectile), "OnHit"),
                prefix: new HarmonyMethod(typeof(FightsOnItsOwn), nameof(OnHitPrefix)),
                postfix: new HarmonyMethod(typeof(FightsOnItsOwn), nameof(OnHitPostfix)));
            Diag.Log("'Fights on Its Own' armed (impact effect is checked once the game's prefabs load).");
        }

        // The owner and the thrown item are known here. The radius is the effect's rolled value.
        private static void SetupPostfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            try
            {
                if (item == null || !Diag.IsOurs(item) || !(owner is Player player)) return;
                float radius = EpicLoot.API.GetTotalActiveMagicEffectValueForWeapon(player, item, EffectType, 1f);
                // A weapon without the effect active gets no table entry and never splashes.
                if (radius <= 0f) return;
                // ConditionalWeakTable.Add throws on an existing key, so a repeated Setup on the
                // same projectile replaces its entry.
                Splash.Remove(__instance);
                Splash.Add(__instance, new SplashInfo { Radius = radius, Owner = player });
                // Add the configured impact effect to the shot's own hit effects, when that prefab exists.
                GameObject vfx = PrefabManager.Instance.GetPrefab(Plugin.FightsVfx.Value);
                if (vfx != null)
                {
                    var fx = __instance.m_hitEffects ?? new EffectList();
                    // A null effect list or prefab array is treated as empty, and the impact
                    // prefab is appended after any existing hit effects.
                    var list = (fx.m_effectPrefabs ?? new EffectList.EffectData[0]).ToList();
                    list.Add(new EffectList.EffectData { m_prefab = vfx, m_enabled = true });
                    fx.m_effectPrefabs = list.ToArray();
                    __instance.m_hitEffects = fx;
                }
                Diag.Log($"Fights on Its Own: thrown {Diag.Label(item)} will strike every other enemy within {radius:0.#} m of impact " +
                         $"for {Plugin.FightsSplashDamage.Value:P0} of the throw's damage");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Vorpal] Fights on Its Own: " + e.Message); }
        }

        private sealed class SplashInfo
        {
            public float Radius;
            public Character Owner;
            public bool Done;
        }
        /// <summary>
        /// Entries vanish with their projectile, so nothing has to remove them after impact.
        /// </summary>
        private static readonly ConditionalWeakTable<Projectile, SplashInfo> Splash = new ConditionalWeakTable<Projectile, SplashInfo>();

        // Capture the shot's damage before the OnHit handling.
        private static void OnHitPrefix(Projectile __instance, out HitData.DamageTypes __state)
            => __state = __instance.m_damage;

        // After the normal OnHit handling: strike every other enemy within the radius for a fraction of
        // the shot's damage. Done keeps a shot from splashing more than once.
        private static void OnHitPostfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, HitData.DamageTypes __state)
        {
            try
            {
                // A water impact leaves the entry untouched. Done is set before the owner check
                // and the damage loop, so a shot whose owner is gone, or whose loop throws, never
                // splashes later.
                if (!Splash.TryGetValue(__instance, out SplashInfo info) || info.Done || water) return;
                info.Done = true;
                Character owner = info.Owner;
                if (owner == null) return;
                // The directly hit character already took the throw's own hit and is skipped
                // below.
                Character hit = collider != null ? collider.GetComponentInParent<Character>() : null;
                HitData.DamageTypes splashDamage = __state;
                // For example, a setting of 0.4 on a 100-damage throw gives each victim 40, split
                // over the same damage types. A setting of 1.5 is clamped and acts as 1.
                splashDamage.Modify(Mathf.Clamp(Plugin.FightsSplashDamage.Value, 0f, 1f));
                int victims = 0;
                foreach (Character victim in Character.GetAllCharacters())
                {
                    if (victim == null || victim == hit || victim == owner || victim.IsDead() || !BaseAI.IsEnemy(owner, victim)) continue;
                    // This is a full 3D distance, so height difference counts against the radius.
                    if (Vector3.Distance(victim.transform.position, hitPoint) > info.Radius) continue;
                    Vector3 away = victim.transform.position - hitPoint;
                    // Flattened so the push is horizontal. Below 0.1 m of horizontal offset
                    // (sqrMagnitude 0.01), it falls back to forward rather than normalizing a
                    // near-zero vector.
                    away.y = 0f;
                    HitData splash = new HitData
                    {
                        m_damage = splashDamage,
                        m_point = victim.GetCenterPoint(),
                        m_dir = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward,
                        m_pushForce = __instance.m_attackForce * 0.5f,
                        m_ranged = true,
                        m_skill = __instance.m_skill,
                        m_hitType = HitData.HitType.PlayerHit
                    };
                    // Credits the splash to the thrower.
                    splash.SetAttacker(owner);
                    victim.Damage(splash);
                    victims++;
                }
                Diag.Log($"Fights on Its Own: struck {victims} other enem{(victims == 1 ? "y" : "ies")} within {info.Radius:0.#} m " +
                         $"for {Plugin.FightsSplashDamage.Value:P0} (total {splashDamage.GetTotalDamage():0})");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Vorpal] Fights on Its Own splash: " + e.Message); }
        }
    }
}
