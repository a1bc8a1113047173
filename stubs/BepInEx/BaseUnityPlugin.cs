// Stand-in for the BepInEx loader's plug-in API (BepInEx namespace): BaseUnityPlugin, BepInPlugin
// and Paths. The loader creates the plug-in component; here the player program adds it to a
// GameObject, and the constructor wires Logger and Config from the [BepInPlugin] attribute.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Marks the plug-in class: its GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version v;
            this.Version = System.Version.TryParse(Version, out v) ? v : new Version(0, 0);
        }
    }

    /// <summary>Folders the loader knows. ConfigPath is settable so the player program can point it.</summary>
    public static class Paths
    {
        private static string _configPath;

        public static string ConfigPath
        {
            get { return _configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }
            set { _configPath = value; }
        }
    }

    /// <summary>Base of every plug-in: a MonoBehaviour with a named log and a config file.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException("插件类缺少 [BepInPlugin]：" + GetType().FullName);
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}
