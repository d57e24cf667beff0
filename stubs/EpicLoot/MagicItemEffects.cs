// Stand-in for EpicLoot's Throwable and RecallWeapon effects: Harmony handlers that throw a magic weapon like a spear and bring it back.
using System.Collections.Generic;

namespace EpicLoot.MagicItemEffects
{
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
            Attack attack = ObjectDB.instance.GetItemPrefab("SpearFlint").GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack.Clone();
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
            if (__instance.m_weapon.IsMagic(out MagicItem magicItem) && magicItem.HasEffect(MagicEffectType.Throwable))
            {
                __instance.m_consumeItem = true;
            }
        }

        public static void Postfix(Attack __instance)
        {
            if (__instance.m_weapon.IsMagic(out MagicItem magicItem) && magicItem.HasEffect(MagicEffectType.Throwable))
            {
                EpicLootPlugin.Log.LogInfo("Threw " + Localization.instance.Localize(__instance.m_weapon.m_shared.m_name));
            }
        }
    }

    public static class Throwable_Attack_FireProjectileBurst_Patch
    {
        public static void Postfix(Attack __instance)
        {
            // The thrown weapon rides the projectile, to fall or come back where it hits.
            if (__instance.m_weapon.HasMagicEffect(MagicEffectType.Throwable))
            {
                __instance.m_lastProjectile.m_spawnItem = __instance.m_weapon;
            }
        }
    }

    public static class Throwable_Projectile_HitData_Patch
    {
        // The projectile took the spear's tier from the throw; what hits is the thrown weapon.
        public static void RestoreToolTier(Projectile __instance)
        {
            if (__instance.m_spawnItem.HasMagicEffect(MagicEffectType.Throwable))
            {
                __instance.m_toolTier = (short)__instance.m_spawnItem.m_shared.m_toolTier;
            }
        }
    }

    public static class RecallWeapon_Projectile_SpawnOnHit_Patch
    {
        // Thrown weapons on their way back to their thrower.
        private static readonly Dictionary<Projectile, Player> PendingRecalls = new Dictionary<Projectile, Player>();

        // A recalling weapon is not dropped where it hit; LateUpdate sends it home, or drops it there when the bag is full.
        public static bool IssueItemRecall(Projectile __instance)
        {
            ItemDrop.ItemData item = __instance.m_spawnItem;
            if (!item.HasMagicEffect(MagicEffectType.RecallWeapon) || !(__instance.m_owner is Player player))
            {
                return true;
            }
            PendingRecalls[__instance] = player;
            return false;
        }

        public static void Projectile_LateUpdate_Postfix(Projectile __instance)
        {
            if (!PendingRecalls.TryGetValue(__instance, out Player player))
            {
                return;
            }
            PendingRecalls.Remove(__instance);
            ItemDrop.ItemData item = __instance.m_spawnItem;
            MagicItem magicItem = item.GetMagicItem();
            if (magicItem != null && magicItem.HasEffect(MagicEffectType.RecallWeapon) && player.GetInventory().AddItem(item))
            {
                player.Message(MessageHud.MessageType.Center, item.m_shared.m_name + " returns to your hand");
            }
            else
            {
                ItemDrop.DropItem(item, 1, __instance.transform.position, UnityEngine.Quaternion.identity);
            }
        }
    }
}
