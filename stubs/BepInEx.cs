// Stand-in for the BepInEx plug-in loader, written from the plug-in's callers, not from the loader's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; } = "";
        public BaseUnityPlugin Instance { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public System.Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new System.Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            Logger = new Logging.ManualLogSource(meta?.Name ?? GetType().Name);
            if (meta != null) Bootstrap.Chainloader.PluginInfos[meta.GUID] = Info;
        }
        public PluginInfo Info { get; }
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    // only the namespace is imported by the plug-in
    public class ConfigFile { }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            // This stub prints straight to the console; real BepInEx passes the event to
            // registered log listeners, which decide where it goes.
            Console.WriteLine($"[{level}:{SourceName}] {data}");
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
