using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace VorpalBlade
{
    // Enchantment & Rune Magic custom data lives on ItemDrop.ItemData.m_customData (a plain dictionary).
    // The game's forging (InventoryGui.DoCrafting) creates a default item and only copies name/variant/
    // quality/workbench bonus from the source, so enchantments are lost unless re-applied. We intercept
    // the forge: the chosen source stack is recorded, then after DoCrafting the custom data is applied to
    // the newly created item.
    internal static class Forging
    {
        /// <summary>
        /// Valid only across one DoCrafting call: the prefix sets this state, the postfix reads it,
        /// and the prefix resets it at the start of every call.
        /// </summary>
        internal static ItemDrop.ItemData PendingSource;
        internal static string PendingResult;
        internal static bool SourceConsumed;
        internal static HashSet<ItemDrop.ItemData> ResultsBefore;

        internal class Spec
        {
            public string Source;
            public int MinQuality;
        }

        // Freyr's sword is forged from a Vorpal Sword of the configured quality; the variants from
        // Freyr's sword.
        internal static Spec For(string resultPrefab)
        {
            // Freyr's sword needs a SwordVorpal of at least the configured quality. Every variant
            // needs a Freyr's sword of any quality.
            if (resultPrefab == "SwordFreyrsVorpal")
                return new Spec { Source = "SwordVorpal", MinQuality = Plugin.FreyrNeedsVorpalQuality.Value };
            if (Variants.PrefabNames.Contains(resultPrefab))
                return new Spec { Source = "SwordFreyrsVorpal", MinQuality = 1 };
            return null;
        }

        internal static bool IsPrefab(ItemDrop.ItemData item, string prefab) =>
            item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefab;

        /// <summary>
        /// Bookkeeping keys count neither as an enchantment nor as carried data.
        /// </summary>
        internal static bool IsBookkeeping(string key) =>
            key.StartsWith("valheim.epiclootprogressionfix.recall", System.StringComparison.Ordinal);

        /// <summary>
        /// The serial key alone doesn't make a sword a source, but CarriedData still carries it.
        /// </summary>
        internal static bool HasEnchantData(ItemDrop.ItemData i) =>
            i.m_customData != null && i.m_customData.Keys.Any(k => !IsBookkeeping(k) && k != "valheim.freyrsvorpalsword.serial");

        /// <summary>
        /// Returns a new dictionary, and an empty one when the item has no custom data.
        /// </summary>
        internal static Dictionary<string, string> CarriedData(ItemDrop.ItemData i) =>
            i.m_customData?.Where(kv => !IsBookkeeping(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value)
            ?? new Dictionary<string, string>();

        // The enchanted source sword in the player's inventory, of at least the required quality:
        // equipped first, then highest quality, then best condition. Null when there is none.
        internal static ItemDrop.ItemData PickSource(Player player, Spec spec) =>
            player.GetInventory().GetAllItems()
                .Where(i => IsPrefab(i, spec.Source) && i.m_quality >= spec.MinQuality
                    && (spec.Source != "SwordFreyrsVorpal" || !OnlyOne.CanJudge || OnlyOne.IsCurrent(i)))
                .Where(HasEnchantData)
                .OrderByDescending(i => i.m_equipped)
                .ThenByDescending(i => i.m_quality)
                .ThenByDescending(i => i.m_durability)
                .FirstOrDefault();
    }

    // A forge recipe is only affordable when a suitable enchanted source sword is in the inventory, and
    // Freyr's sword can't be forged while it is already taken.
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class ForgeRequirementPatch
    {
        private static void Postfix(Player __instance, Recipe recipe, bool discover, int qualityLevel, ref bool __result)
        {
            // The discovery pass, upgrade levels above 1 and already-failed checks are left to the
            // game.
            if (discover || !__result || recipe?.m_item == null || qualityLevel > 1) return;

            // Checked before the source lookup, so a taken sword blocks the recipe even when a
            // source exists.
            if (recipe.m_item.name == "SwordFreyrsVorpal" && OnlyOne.Taken)
            {
                __result = false;
                return;
            }

            Forging.Spec spec = Forging.For(recipe.m_item.name);
            if (spec == null) return;
            if (Forging.PickSource(__instance, spec) == null) __result = false;
        }
    }

    // For our own recipes, only list the upgrade row for an item whose prefab matches the recipe's item.
    [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
    internal static class UpgradeRowPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Recipe recipe, ItemDrop.ItemData item) =>
            item == null || recipe?.m_item == null || !Costs.IsOurRecipe(recipe) ||
            item.m_dropPrefab == null || item.m_dropPrefab.name == recipe.m_item.name;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    internal static class ForgeCraftPatch
    {
        private static void Prefix(InventoryGui __instance, Player player)
        {
            // Cleared on every craft so state from an earlier call that returned early can't carry
            // into this one.
            Forging.PendingSource = null;
            Forging.PendingResult = null;
            Forging.SourceConsumed = false;
            Forging.ResultsBefore = null;

            try
            {
                Recipe recipe = Traverse.Create(__instance).Field<Recipe>("m_craftRecipe").Value;
                ItemDrop.ItemData upgradeCandidate = Traverse.Create(__instance).Field<ItemDrop.ItemData>("m_craftUpgradeItem").Value;
                // An upgrade item means the game's normal upgrade path, which keeps its own
                // behaviour.
                if (recipe?.m_item == null || upgradeCandidate != null) return; // only the forge path (no equipped upgrade item)

                Forging.Spec spec = Forging.For(recipe.m_item.name);
                if (spec == null) return;

                var source = Forging.PickSource(player, spec);
                if (source == null)
                {
                    player.Message(MessageHud.MessageType.Center,
                        $"Needs a level {spec.MinQuality} {(spec.Source == "SwordVorpal" ? "Vorpal Sword" : "Freyr's Vorpal Sword")}");
                    // No sword will be forged: OnlyOne gets its closing call, so a granted serial goes back.
                    if (recipe.m_item.name == "SwordFreyrsVorpal") OnlyOne.FinishForge(null);
                    return;
                }

                Forging.PendingSource = source;
                Forging.PendingResult = recipe.m_item.name;
                // Records the result items that already exist by reference, so the postfix can
                // tell the newly crafted one apart.
                Forging.ResultsBefore = new HashSet<ItemDrop.ItemData>(
                    player.GetInventory().GetAllItems().Where(i => Forging.IsPrefab(i, recipe.m_item.name)));
                Diag.Log($"Forging {recipe.m_item.name} from {spec.Source} L{source.m_quality} (custom data keys: {(source.m_customData == null ? "none" : string.Join(", ", source.m_customData.Keys))})");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Vorpal] Forge prefix: " + e.Message); }
        }

        private static void Postfix(Player player)
        {
            try
            {
                if (Forging.PendingSource == null) return;
                var inventory = player.GetInventory();
                ItemDrop.ItemData created = inventory.GetAllItems().FirstOrDefault(i =>
                    Forging.IsPrefab(i, Forging.PendingResult) && !Forging.ResultsBefore.Contains(i));

                bool intoOnlyOne = Forging.PendingResult == "SwordFreyrsVorpal";

                if (created == null)
                {
                    Diag.Log($"Forge: no new {Forging.PendingResult} found (craft didn't happen?). Source consumed: {Forging.SourceConsumed}");
                    // OnlyOne gets its closing call even when nothing was created.
                    if (intoOnlyOne) OnlyOne.FinishForge(null);
                    return;
                }

                // The game may have left the chosen source in place; remove it ourselves.
                if (!Forging.SourceConsumed && inventory.ContainsItem(Forging.PendingSource))
                {
                    ItemDrop.ItemData source = Forging.PendingSource;
                    if (source.m_equipped) player.UnequipItem(source, false);
                    inventory.RemoveItem(source);
                    Forging.SourceConsumed = true;
                    Diag.Log("Forge: the game didn't consume the source (nocost?); removed " + Diag.Label(source) + " ourselves.");
                }

                if (!Forging.SourceConsumed)
                {
                    Plugin.Log.LogWarning("[Vorpal] Forge: the chosen source sword is gone but wasn't consumed by the forge; enchantment not carried over.");
                }
                else
                {
                    // Carry over only the enchantment data, read from the chosen source item; replace
                    // wholesale so nothing of the fresh item leaks through.
                    var carried = Forging.CarriedData(Forging.PendingSource);
                    if (carried.Count > 0)
                    {
                        created.m_customData = carried;
                        Diag.Log("Forge: carried over custom data to " + Forging.PendingResult + ": " + string.Join(", ", created.m_customData.Keys));
                    }
                    else Diag.Log("Forge: " + Forging.PendingResult + " created; source had nothing to carry over.");
                }

                // This runs after the custom data is copied, so OnlyOne and the EpicLoot re-roll
                // see the carried enchantment.
                if (intoOnlyOne)
                {
                    OnlyOne.FinishForge(created);
                    if (EpicLootIntegration.Active)
                        EpicLootIntegration.AfterForge(created);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Vorpal] Forge postfix: " + e.Message); }
            finally
            {
                // Cleared in finally so an exception can't leave a stale source for the next
                // craft. SourceConsumed is instead reset by the next prefix.
                Forging.PendingSource = null;
                Forging.PendingResult = null;
                Forging.ResultsBefore = null;
            }
        }
    }
}
