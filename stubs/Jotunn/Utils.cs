// Stand-in for Jotunn's utilities: the network compatibility attribute and ModQuery, which tells the prefabs that mods added.
using System;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    // Not enforced here: a client may join a server without the plugin, which the plugin itself handles.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
        }
    }

    public interface IModPrefab
    {
        GameObject Prefab { get; }
    }

    public static class ModQuery
    {
        private static bool s_enabled;

        private class ModPrefab : IModPrefab
        {
            public GameObject Prefab { get; set; }
        }

        public static void Enable() => s_enabled = true;

        // Null for a vanilla prefab: only the prefabs that mods added are known here.
        public static IModPrefab GetPrefab(string name)
        {
            if (!s_enabled) return null;
            GameObject prefab = PrefabManager.Instance.m_customPrefabs.Find(p => p != null && p.name == name);
            return prefab != null ? new ModPrefab { Prefab = prefab } : null;
        }
    }
}
