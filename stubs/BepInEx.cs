// Stand-in for the BepInEx 5 loader, which can't be had here: the plug-in base class with its logger, the
// plug-in attributes, and the plugins folder, which the host sets. The loader itself is not rebuilt; the
// example adds the plug-in to its GameObject as BepInEx's chainloader would.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public static class Paths
    {
        public static string PluginPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}
