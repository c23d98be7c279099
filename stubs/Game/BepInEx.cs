// Stand-in for the mod loader (BepInEx): the plug-in attributes, the plug-in base class and its
// log source. Written for this project so the plug-in can run outside the game; own code, shaped
// after the calls its callers in src/ make.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public string MinimumVersion { get; }

        public BepInDependency(string guid, string version)
        {
            DependencyGUID = guid;
            MinimumVersion = version;
        }
    }

    /// <summary>Base of every plug-in; its log source is named after the BepInPlugin name.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource logger;

        protected ManualLogSource Logger =>
            logger ??= new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Stand-in only: every line written by any source, in order, as printed.</summary>
        public static readonly List<string> Lines = new List<string>();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            var line = $"[{level}: {SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
