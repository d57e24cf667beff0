// Stand-in for EpicLoot's loot roller: rolls a MagicItem of a rarity for an item, a unique legendary when one fits.
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot.LegendarySystem;

namespace EpicLoot
{
    public static class LootRoller
    {
        /// <summary>
        /// This stub ignores luckFactor and quality, although EpicLoot's roller takes luck into
        /// account.
        /// </summary>
        public static MagicItem RollMagicItem(ItemRarity rarity, ItemDrop.ItemData baseItem, float luckFactor, float quality)
        {
            var magicItem = new MagicItem { Rarity = rarity };
            int effectCount = EffectCountFor(rarity);
            LegendaryInfo unique = rarity >= ItemRarity.Legendary ? PickUnique(rarity, baseItem) : null;
            if (unique != null)
            {
                magicItem.LegendaryID = unique.ID;
                magicItem.DisplayName = Localization.instance.Localize(unique.Name);
                foreach (GuaranteedMagicEffect guaranteed in unique.GuaranteedMagicEffects)
                {
                    magicItem.Effects.Add(RollEffect(guaranteed.Type, rarity));
                }
                effectCount = unique.GuaranteedEffectCount;
            }
            else
            {
                magicItem.DisplayName = rarity + " " + Localization.instance.Localize(baseItem.m_shared.m_name);
            }

            // Fill up with distinct effects that fit the item, weighted by their SelectionWeight.
            List<MagicEffectDefinition> pool = MagicEffectRegistry.Effects.Values
                .Where(d => d.SelectionWeight > 0f && d.AllowsItem(baseItem, rarity) && !magicItem.HasEffect(d.Type)).ToList();
            while (magicItem.Effects.Count < effectCount && pool.Count > 0)
            {
                MagicEffectDefinition picked = PickWeighted(pool, d => d.SelectionWeight);
                pool.Remove(picked);
                magicItem.Effects.Add(RollEffect(picked.Type, rarity));
            }
            return magicItem;
        }

        private static int EffectCountFor(ItemRarity rarity)
        {
            // EpicLoot draws the effect count from weighted per-rarity tables in its loot config;
            // this stub always gives the rarity's enum number plus one.
            return (int)rarity + 1;
        }

        private static LegendaryInfo PickUnique(ItemRarity rarity, ItemDrop.ItemData baseItem)
        {
            List<LegendaryInfo> candidates = UniqueLegendaryHelper.AllUniques.Values
                .Where(u => UniqueLegendaryHelper.CanRollAt(u, rarity) && UniqueLegendaryHelper.AllowsItem(u, baseItem))
                .ToList();
            return candidates.Count == 0 ? null : PickWeighted(candidates, u => u.SelectionWeight);
        }

        // Every effect rolled is registered with values at the rarities it rolls at.
        private static MagicItemEffect RollEffect(string type, ItemRarity rarity)
        {
            return new MagicItemEffect { EffectType = type, EffectValue = RollValue(MagicEffectRegistry.Effects[type].ValuesPerRarity[rarity.ToString()]) };
        }

        // One of the steps from MinValue to MaxValue; without an increment anything in between.
        private static float RollValue(MagicEffectDefinition.ValueRange range)
        {
            float min = range.MinValue;
            float max = range.MaxValue;
            if (range.Increment <= 0f)
            {
                return UnityEngine.Random.Range(min, max);
            }
            int steps = (int)Math.Floor((max - min) / range.Increment + 0.0001f);
            return min + UnityEngine.Random.Range(0, steps + 1) * range.Increment;
        }

        private static T PickWeighted<T>(List<T> candidates, Func<T, float> weight)
        {
            float total = candidates.Sum(weight);
            float roll = UnityEngine.Random.value * total;
            foreach (T candidate in candidates)
            {
                roll -= weight(candidate);
                if (roll < 0f)
                {
                    return candidate;
                }
            }
            return candidates[candidates.Count - 1];
        }
    }
}
