// Stand-in for the BepInEx loader: the plugin attributes, the plugin base class and a log source
// that writes to the console as the loader's console does.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }

        public BepInPlugin(string guid, string name, string version) => Name = name;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGuid) { }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var plugin = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(plugin.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);

        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}
