// Stand-in for BepInEx, not BepInEx itself: the plug-in attribute, base class, log source and a Chainloader
// whose Load registers a plug-in type in PluginInfos and creates it on a GameObject, as the host asks.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin() => Logger = new(GetType().GetCustomAttribute<BepInPlugin>()!.Name);
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; } = null!;
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        public static PluginInfo Load(Type type)
        {
            PluginInfo info = new() { Metadata = type.GetCustomAttribute<BepInPlugin>()! };
            PluginInfos[info.Metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)new GameObject(info.Metadata.Name).AddComponent(type);
            return info;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Every line written by any source, for a listener such as a test.</summary>
        public static event Action<string> Written;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Console.WriteLine(line);
            Written?.Invoke(line);
        }
    }
}
