// Stands in for the mod loader: the plug-in base class and the attributes that name a plug-in
// and its dependencies.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPluginAttribute : Attribute
    {
        public BepInPluginAttribute(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependencyAttribute : Attribute
    {
        public BepInDependencyAttribute(string DependencyGUID, string MinimumVersion) => (this.DependencyGUID, this.MinimumVersion) = (DependencyGUID, MinimumVersion);
        public string DependencyGUID { get; }
        public string MinimumVersion { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public abstract void Load();

        // A plug-in that cannot be taken out at run time says so.
        public virtual bool Unload() => false;
    }
}
