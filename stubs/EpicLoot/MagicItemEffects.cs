// Stand-in for EpicLoot's Throwable and RecallWeapon effects: Harmony handlers that throw a magic weapon like a spear and bring it back.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLoot.MagicItemEffects
{
    // The projectiles that carry a thrown magic weapon, and who threw it.
    internal static class ThrownMagicWeapons
    {
        internal struct Throw
        {
            public ItemDrop.ItemData Weapon;
            public Character Thrower;
        }

        internal static readonly Dictionary<Projectile, Throw> Flying = new Dictionary<Projectile, Throw>();
        internal static readonly Dictionary<Projectile, Throw> PendingRecalls = new Dictionary<Projectile, Throw>();

        // Destroyed projectiles compare equal to null; their throws are over.
        internal static void Prune()
        {
            foreach (Projectile gone in Flying.Keys.Where(p => p == null).ToList())
            {
                Flying.Remove(gone);
            }
        }
    }

    public static class Throwable_Humanoid_StartAttack_Patch
    {
        // The secondary attack of a Throwable weapon becomes the flint spear's throw, made with this weapon.
        public static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            if (!secondaryAttack)
            {
                return true;
            }
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            if (weapon == null || !weapon.HasMagicEffect(MagicEffectType.Throwable))
            {
                return true;
            }
            GameObject spear = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SpearFlint") : null;
            ItemDrop spearDrop = spear != null ? spear.GetComponent<ItemDrop>() : null;
            Attack template = spearDrop != null ? spearDrop.m_itemData.m_shared.m_secondaryAttack : null;
            if (template == null)
            {
                EpicLootPlugin.Log.LogWarning("Throwable: no SpearFlint secondary attack to throw with; normal attack instead");
                return true;
            }
            Attack attack = template.Clone();
            __instance.m_currentAttack = attack;
            __result = attack.Start(__instance, weapon);
            return false;
        }
    }

    public static class Throwable_Attack_ProjectileAttackTriggered_Patch
    {
        // The weapon itself leaves the hand and flies.
        public static void Prefix(Attack __instance)
        {
            if (__instance.m_weapon != null && __instance.m_weapon.IsMagic(out MagicItem magicItem) && magicItem.HasEffect(MagicEffectType.Throwable))
            {
                __instance.m_consumeItem = true;
            }
        }

        public static void Postfix(Attack __instance)
        {
            if (__instance.m_weapon != null && __instance.m_weapon.IsMagic(out MagicItem magicItem) && magicItem.HasEffect(MagicEffectType.Throwable))
            {
                EpicLootPlugin.Log.LogInfo("Threw " + Localization.instance.Localize(__instance.m_weapon.m_shared.m_name));
            }
        }
    }

    public static class Throwable_Attack_FireProjectileBurst_Patch
    {
        public static void Postfix(Attack __instance)
        {
            if (__instance.m_weapon == null || __instance.m_lastProjectile == null || !__instance.m_weapon.HasMagicEffect(MagicEffectType.Throwable))
            {
                return;
            }
            ThrownMagicWeapons.Prune();
            ThrownMagicWeapons.Flying[__instance.m_lastProjectile] = new ThrownMagicWeapons.Throw { Weapon = __instance.m_weapon, Thrower = __instance.m_character };
            __instance.m_lastProjectile.m_spawnItem = __instance.m_weapon;
        }
    }

    public static class Throwable_Projectile_HitData_Patch
    {
        // The projectile took the spear's tier from the throw; what hits is the thrown weapon.
        public static void RestoreToolTier(Projectile __instance)
        {
            if (__instance.m_spawnItem != null && __instance.m_spawnItem.HasMagicEffect(MagicEffectType.Throwable))
            {
                __instance.m_toolTier = (short)__instance.m_spawnItem.m_shared.m_toolTier;
            }
        }
    }

    public static class RecallWeapon_Projectile_SpawnOnHit_Patch
    {
        // A recalling weapon is not dropped where it hit; LateUpdate sends it home.
        public static bool IssueItemRecall(Projectile __instance)
        {
            ItemDrop.ItemData item = __instance.m_spawnItem;
            if (item == null || !item.HasMagicEffect(MagicEffectType.RecallWeapon) || !(__instance.m_owner is Player player))
            {
                return true;
            }
            ThrownMagicWeapons.PendingRecalls[__instance] = new ThrownMagicWeapons.Throw { Weapon = item, Thrower = player };
            return false;
        }

        public static void Projectile_LateUpdate_Postfix(Projectile __instance)
        {
            // Recalls whose projectile was destroyed before its LateUpdate ran are finished here too.
            List<Projectile> due = ThrownMagicWeapons.PendingRecalls.Keys.Where(p => ReferenceEquals(p, __instance) || p == null).ToList();
            foreach (Projectile projectile in due)
            {
                ThrownMagicWeapons.Throw recall = ThrownMagicWeapons.PendingRecalls[projectile];
                ThrownMagicWeapons.PendingRecalls.Remove(projectile);
                ThrownMagicWeapons.Flying.Remove(projectile);
                ItemDrop.ItemData item = recall.Weapon;
                Player player = recall.Thrower as Player;
                Vector3 where = projectile != null ? projectile.transform.position : player != null ? player.transform.position : Vector3.zero;
                MagicItem magicItem = item.GetMagicItem();
                if (magicItem == null || !magicItem.HasEffect(MagicEffectType.RecallWeapon) || player == null)
                {
                    // Lost its recall (or its thrower) in flight: it falls where it hit instead of vanishing.
                    ItemDrop.DropItem(item, 1, where, Quaternion.identity);
                    continue;
                }
                if (!player.GetInventory().AddItem(item))
                {
                    ItemDrop.DropItem(item, 1, player.transform.position, Quaternion.identity);
                    player.Message(MessageHud.MessageType.Center, item.m_shared.m_name + " falls at your feet: no room");
                    continue;
                }
                player.Message(MessageHud.MessageType.Center, item.m_shared.m_name + " returns to your hand");
            }
        }
    }
}
