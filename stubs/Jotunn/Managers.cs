// Stand-in for Jotunn's managers: prefabs, items and recipes, translations, console commands and the server-to-client config sync.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private bool m_vanillaAvailable;
        private GameObject m_container;
        internal readonly List<GameObject> m_customPrefabs = new List<GameObject>();

        public GameObject GetPrefab(string name)
        {
            GameObject custom = m_customPrefabs.FirstOrDefault(p => p != null && p.name == name);
            if (custom != null) return custom;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab != null ? prefab : ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        // Clones live under an inactive holder, so they never wake up as world objects.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null) throw new ArgumentException("No prefab " + baseName + " to clone for " + name);
            if (m_container == null)
            {
                m_container = new GameObject("_JotunnPrefabs");
                m_container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, m_container.transform);
            clone.name = name;
            m_customPrefabs.Add(clone);
            return clone;
        }

        internal void OnZNetSceneAwake(ZNetScene scene)
        {
            if (!m_vanillaAvailable)
            {
                m_vanillaAvailable = true;
                Safe.Invoke(OnVanillaPrefabsAvailable, "OnVanillaPrefabsAvailable");
            }
            foreach (GameObject prefab in m_customPrefabs.Where(p => !scene.m_prefabs.Contains(p))) scene.m_prefabs.Add(prefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public static event Action OnItemsRegistered;

        private readonly List<CustomItem> m_items = new List<CustomItem>();
        private readonly List<CustomRecipe> m_recipes = new List<CustomRecipe>();
        private readonly List<CustomStatusEffect> m_statusEffects = new List<CustomStatusEffect>();

        /// <summary>
        /// This stub always returns true and stores the item and its recipe without checks, while
        /// Jotunn's ItemManager refuses an item that is invalid or already added and returns false.
        /// </summary>
        public bool AddItem(CustomItem item)
        {
            m_items.Add(item);
            m_recipes.Add(item.Recipe);
            return true;
        }

        public bool AddRecipe(CustomRecipe recipe)
        {
            m_recipes.Add(recipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            m_statusEffects.Add(statusEffect);
            return true;
        }

        // ObjectDB is up: the mods' items, recipes and status effects join it.
        internal void Register(ObjectDB db)
        {
            foreach (CustomItem item in m_items.Where(i => !db.m_items.Contains(i.ItemPrefab))) db.m_items.Add(item.ItemPrefab);
            foreach (CustomRecipe recipe in m_recipes)
            {
                recipe.Recipe = recipe.Config.GetRecipe();
                if (recipe.Recipe.m_item == null) Main.Log.LogWarning("Recipe " + recipe.Recipe.name + " has no item " + recipe.Config.Item);
                else db.m_recipes.Add(recipe.Recipe);
            }
            foreach (CustomStatusEffect se in m_statusEffects.Where(s => !db.m_StatusEffects.Contains(s.StatusEffect))) db.m_StatusEffects.Add(se.StatusEffect);
            Main.Log.LogInfo("Registered " + m_items.Count + " items, " + m_recipes.Count + " recipes and " + m_statusEffects.Count + " status effects.");
            Safe.Invoke(OnItemsRegistered, "OnItemsRegistered");
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization m_localization = new CustomLocalization();

        /// <summary>
        /// Every caller gets this one shared instance in this stub, whereas Jotunn gives each
        /// calling mod a localization of its own.
        /// </summary>
        public CustomLocalization GetLocalization() => m_localization;
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd) => Console.instance.AddCommand(cmd.Name, cmd.Help, cmd.Run);
    }

    /// <summary>
    /// Carries nothing in this stub; Jotunn's event arguments report whether the sync was the
    /// initial one and which plugins were updated.
    /// </summary>
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }

    // The server sends each joining client its admin-only config values; the client applies them without saving them.
    public class SynchronizationManager
    {
        private const string RpcName = "JotunnConfigSync";

        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        internal void RegisterRpc() => ZRoutedRpc.instance.Register<ZPackage>(RpcName, Apply);

        private static IEnumerable<KeyValuePair<string, ConfigEntryBase>> AdminOnlyEntries() =>
            Chainloader.PluginInfos.Values.Where(p => p.Instance != null)
                .SelectMany(p => p.Instance.Config.Select(e => new KeyValuePair<string, ConfigEntryBase>(p.Metadata.GUID, e.Value)))
                .Where(e => e.Value.IsAdminOnly());

        internal void SendConfig(long peer)
        {
            var entries = AdminOnlyEntries().ToList();
            var pkg = new ZPackage();
            pkg.Write(entries.Count);
            foreach (var entry in entries)
            {
                pkg.Write(entry.Key);
                pkg.Write(entry.Value.Definition.Section);
                pkg.Write(entry.Value.Definition.Key);
                pkg.Write(entry.Value.GetSerializedValue());
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcName, pkg);
        }

        private void Apply(long sender, ZPackage pkg)
        {
            if (ZNet.instance.IsServer()) return;
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string guid = pkg.ReadString();
                var definition = new ConfigDefinition(pkg.ReadString(), pkg.ReadString());
                string value = pkg.ReadString();
                if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info.Instance == null) continue;
                ConfigFile config = info.Instance.Config;
                if (!config.ContainsKey(definition)) continue;
                bool save = config.SaveOnConfigSet;
                config.SaveOnConfigSet = false;
                config[definition].SetSerializedValue(value);
                config.SaveOnConfigSet = save;
            }
            Main.Log.LogInfo("Received " + count + " admin-only config values from the server.");
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs());
        }
    }

    internal static class Safe
    {
        // One mod's failing handler doesn't stop the others.
        internal static void Invoke(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Main.Log.LogError(name + " handler failed: " + e);
                }
            }
        }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigEntryBaseExtension
    {
        public static bool IsAdminOnly(this ConfigEntryBase entry) =>
            entry.Description?.Tags != null && entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true);
    }
}
