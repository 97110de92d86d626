// Stand-in for BepInEx's plug-in base, attributes, paths and logging (a small working replacement, not the real BepInEx).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>
        /// Real BepInEx derives its root from the game's install location; this stub starts from
        /// the current directory and lets SetRoot move it.
        /// </summary>
        public static string BepInExRootPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static void SetRoot(string root) => BepInExRootPath = Path.GetFullPath(root);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute.");
            Info = meta;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    // Prints each message as one line "[Level:Source] message" to Console.Out.
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Real BepInEx hands messages to registered log listeners, which write the console and log
        /// file; this stub writes every level straight to Console.Out.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
