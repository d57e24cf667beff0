// Stand-in for BepInEx's Chainloader: loads plugin assemblies, orders plugins by dependency and starts them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");
        private static UnityEngine.GameObject manager;

        public static void LoadPlugins(IEnumerable<string> assemblyPaths)
        {
            var found = new Dictionary<string, (Type Type, PluginInfo Info)>();
            foreach (string path in assemblyPaths)
            {
                foreach (Type type in PluginTypes(path))
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>(false);
                    if (PluginInfos.ContainsKey(metadata.GUID) || found.ContainsKey(metadata.GUID))
                    {
                        Log.LogWarning("Skipping [" + metadata.Name + "]: a plugin with GUID " + metadata.GUID + " is already loaded");
                        continue;
                    }
                    var info = new PluginInfo
                    {
                        Metadata = metadata,
                        Location = Path.GetFullPath(path),
                        Dependencies = type.GetCustomAttributes<BepInDependency>(false).ToList()
                    };
                    found.Add(metadata.GUID, (type, info));
                }
            }

            // Depth-first in discovery order: every present dependency, hard or soft, goes before its dependant.
            var ordered = new List<string>();
            var visiting = new HashSet<string>();
            foreach (string guid in found.Keys)
            {
                Place(guid, found, visiting, ordered);
            }

            if (manager == null)
            {
                manager = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }

            foreach (string guid in ordered)
            {
                var (type, info) = found[guid];
                string title = "[" + info.Metadata.Name + " " + info.Metadata.Version + "]";
                // Checked against what really loaded, so a failed dependency also stops its dependants.
                var missing = info.Dependencies.FirstOrDefault(d =>
                    d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError("Skipping " + title + ": hard dependency " + missing.DependencyGUID + " is missing");
                    continue;
                }
                Log.LogInfo("Loading " + title);
                PluginInfos[guid] = info;
                try
                {
                    manager.AddComponent(type);
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError("Error loading " + title + ": " + (ex is TargetInvocationException ? ex.InnerException : ex));
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        // For tests: forget all plugins and build a fresh manager object next time.
        public static void Reset()
        {
            PluginInfos.Clear();
            manager = null;
        }

        private static void Place(string guid, Dictionary<string, (Type Type, PluginInfo Info)> found, HashSet<string> visiting, List<string> ordered)
        {
            // "visiting" also breaks dependency cycles; the hard-dependency check then sorts them out.
            if (ordered.Contains(guid) || !visiting.Add(guid))
            {
                return;
            }
            foreach (var dependency in found[guid].Info.Dependencies.Where(d => found.ContainsKey(d.DependencyGUID)))
            {
                Place(dependency.DependencyGUID, found, visiting, ordered);
            }
            ordered.Add(guid);
        }

        private static IEnumerable<Type> PluginTypes(string path)
        {
            try
            {
                // Reuse an assembly already loaded under that name: a second copy would give types that fail every cast.
                string name = AssemblyName.GetAssemblyName(path).Name;
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                    ?? Assembly.LoadFrom(path);
                return assembly.GetTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BaseUnityPlugin))
                    && t.GetCustomAttribute<BepInPlugin>(false) != null).ToList();
            }
            catch (Exception ex)
            {
                Log.LogError("Could not load plugins from " + path + ": " + ex.Message);
                return Enumerable.Empty<Type>();
            }
        }
    }
}
