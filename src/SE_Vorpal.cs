using UnityEngine;

namespace VorpalBlade
{
    /// <summary>
    /// The equip effect every sword of this mod shares: armor and Blocking skill levels added while
    /// one is in hand, by sword kind and quality from config.
    /// </summary>
    internal class SE_Vorpal : SE_Stats
    {
        internal float ArmorBonus;

        /// <summary>
        /// The level 1 value plus the per-level value for each upgrade. Gem versions use Freyr's
        /// entries.
        /// </summary>
        internal void SetFor(bool freyr, int quality)
        {
            int upgrades = Mathf.Max(0, quality - 1);
            ArmorBonus = freyr
                ? Plugin.FreyrArmorBonus.Value + Plugin.FreyrArmorBonusPerLevel.Value * upgrades
                : Plugin.ArmorBonus.Value + Plugin.ArmorBonusPerLevel.Value * upgrades;
            m_skillLevelModifier = freyr
                ? Plugin.FreyrBlockingSkillBonus.Value + Plugin.FreyrBlockingSkillBonusPerLevel.Value * upgrades
                : Plugin.BlockingSkillBonus.Value + Plugin.BlockingSkillBonusPerLevel.Value * upgrades;
        }

        /// <summary>
        /// One instance serves every sword and quality, so the bonus follows the sword in hand.
        /// Without one of ours in hand the effect gives nothing.
        /// </summary>
        private bool FollowHeldSword()
        {
            ItemDrop.ItemData held = Diag.RightItem(m_character as Humanoid);
            if (!Diag.IsOurs(held)) return false;
            SetFor(Diag.IsFreyr(held), held.m_quality);
            return true;
        }

        public override void ModifyArmorMods(ref float armor)
        {
            if (FollowHeldSword()) armor += ArmorBonus;
        }

        public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
        {
            if (FollowHeldSword()) base.ModifySkillLevel(skill, ref level);
        }
    }
}
