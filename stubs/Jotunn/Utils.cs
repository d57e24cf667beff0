// Stand-in for Jotunn's utilities: the network compatibility attribute and ModQuery, which tells the prefabs that mods added.
using System;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod, NoNeedForSync }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }

    public interface IModPrefab
    {
        GameObject Prefab { get; }
        BepInPlugin SourceMod { get; }
    }

    public static class ModQuery
    {
        private static bool s_enabled;

        private class ModPrefab : IModPrefab
        {
            public GameObject Prefab { get; set; }
            public BepInPlugin SourceMod { get; set; }
        }

        public static void Enable() => s_enabled = true;

        // Null for a vanilla prefab: only the prefabs that mods added are known here.
        public static IModPrefab GetPrefab(string name)
        {
            if (!s_enabled) return null;
            GameObject prefab = PrefabManager.Instance.m_customPrefabs.Find(p => p != null && p.name == name);
            if (prefab == null) return null;
            ItemManager.Instance.m_sourceMods.TryGetValue(prefab, out BepInPlugin source);
            return new ModPrefab { Prefab = prefab, SourceMod = source };
        }
    }
}
