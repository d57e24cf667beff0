// Stand-in for EpicLoot's gated item types: iteminfo.json, which items of each type drop after which boss.
using System.Collections.Generic;
using System.Linq;

namespace EpicLoot.GatedItemType
{
    public class ItemTypeInfo
    {
        public string Type;
        public Dictionary<string, List<string>> ItemsByBoss = new Dictionary<string, List<string>>();
        public List<string> IgnoredItems = new List<string>();
    }

    public class ItemInfoConfig
    {
        public List<ItemTypeInfo> ItemInfo = new List<ItemTypeInfo>();
    }

    public static class GatedItemTypeHelper
    {
        public static ItemInfoConfig GatedConfig;
        public static Dictionary<string, List<string>> ItemsPerType;

        // Every item a type can drop, over all bosses, without the ones it ignores.
        public static void Initialize(ItemInfoConfig config)
        {
            GatedConfig = config;
            var perType = new Dictionary<string, List<string>>();
            int ignored = 0;
            foreach (ItemTypeInfo info in config.ItemInfo)
            {
                List<string> all = info.ItemsByBoss.Values.SelectMany(list => list).Distinct().ToList();
                ignored += all.RemoveAll(info.IgnoredItems.Contains);
                perType[info.Type] = all;
            }
            ItemsPerType = perType;
            EpicLootPlugin.Log.LogInfo("Gated item types: " + perType.Count + " types, " + perType.Values.Sum(l => l.Count) + " items, " + ignored + " ignored (" +
                                       string.Join(", ", perType.Select(kv => kv.Key + " " + kv.Value.Count)) + ")");
        }
    }
}
