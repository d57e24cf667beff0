// Stand-in for BepInEx's plugin model: the BepInPlugin/BepInDependency attributes, PluginInfo and BaseUnityPlugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = ParseVersion(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        // Plugins use semver-ish strings ("1.2.3-beta", "2"); System.Version wants at least "major.minor".
        private static Version ParseVersion(string text)
        {
            string core = (text ?? string.Empty).Split('-', '+')[0].Trim();
            if (!core.Contains("."))
            {
                core += ".0";
            }
            Version version;
            return System.Version.TryParse(core, out version) ? version : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }

        public override string ToString()
        {
            return Metadata.Name + " " + Metadata.Version;
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>(false);
            if (metadata == null)
            {
                throw new InvalidOperationException("Plugin type " + type.FullName + " has no BepInPlugin attribute");
            }

            // The chainloader registers the info before AddComponent; a plugin added by hand gets its own.
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info))
            {
                info = new PluginInfo
                {
                    Metadata = metadata,
                    Location = type.Assembly.Location,
                    Dependencies = type.GetCustomAttributes<BepInDependency>(false)
                };
            }
            info.Instance = this;
            Info = info;

            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
