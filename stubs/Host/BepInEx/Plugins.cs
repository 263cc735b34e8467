// Stand-in for BepInEx's plug-in attributes and its IL2CPP plug-in base (not the mod loader): what a
// loader reads to find, order and start plug-ins; the base gives each plug-in its own log source.
using System;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string VersionRange = "")
        {
            this.DependencyGUID = DependencyGUID;
            this.VersionRange = VersionRange;
        }

        public string DependencyGUID { get; }

        // A range such as ">=1.0.0"; empty means any version.
        public string VersionRange { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin() =>
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);

        public ManualLogSource Log { get; }

        public abstract void Load();

        public virtual bool Unload() => false;
    }
}
