// Stand-in for BepInEx, written for this project: the plug-in base class, its attributes, the BepInEx folders and the
// chainloader that puts plug-ins on the manager GameObject, so the plug-in loads without BepInEx.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>A plug-in: a MonoBehaviour with a log and a config file named after its [BepInPlugin].</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta != null ? meta.GUID : GetType().FullName) + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version.TryParse(Version, out var version);
            this.Version = version;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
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

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
    }

    /// <summary>A loaded plug-in: its attribute and its component.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>The BepInEx folders. The root is settable so an example can choose where everything goes.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads plug-in classes onto the manager GameObject and lists them.</summary>
    public static class Chainloader
    {
        private static GameObject _manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Adds every BaseUnityPlugin class with [BepInPlugin] in the assemblies (once per GUID) as a component of the
        /// "BepInEx_Manager" object, kept across scenes, so each plug-in's Awake runs now.
        /// </summary>
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            foreach (var type in types)
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (PluginInfos.ContainsKey(meta.GUID)) continue;
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)_manager.AddComponent(type);
            }
        }
    }
}
