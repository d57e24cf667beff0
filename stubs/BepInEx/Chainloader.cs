// Stand-in for BepInEx's Chainloader: loads plugin assemblies and starts their plugins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        // Each plugin starts after the plugins it depends on, hard or soft, that are among those given.
        public static void LoadPlugins(IEnumerable<string> assemblyPaths)
        {
            var manager = new UnityEngine.GameObject("BepInEx_Manager");
            List<Type> waiting = assemblyPaths.SelectMany(PluginTypes).ToList();
            while (waiting.Count > 0)
            {
                Type type = waiting.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>(false)
                    .All(d => !waiting.Any(w => w.GetCustomAttribute<BepInPlugin>(false).GUID == d.DependencyGUID))) ?? waiting[0];
                waiting.Remove(type);
                var metadata = type.GetCustomAttribute<BepInPlugin>(false);
                Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                manager.AddComponent(type);
            }
            Log.LogMessage("Chainloader startup complete");
        }

        private static IEnumerable<Type> PluginTypes(string path)
        {
            // Reuse an assembly already loaded under that name: a second copy would give types that fail every cast.
            string name = AssemblyName.GetAssemblyName(path).Name;
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(path);
            return assembly.GetTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BaseUnityPlugin))
                && t.GetCustomAttribute<BepInPlugin>(false) != null).ToList();
        }
    }
}
