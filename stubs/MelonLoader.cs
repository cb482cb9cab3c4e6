// Stand-in for MelonLoader: the mod base class, its logger (to the console) and HarmonyX's UnpatchSelf over Lib.Harmony.
using System;
using System.Reflection;
using HarmonyLib;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// This stub drops the version and author; MelonLoader's attribute keeps them as
        /// properties.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; }
        public Type SystemType { get; }
        public string Name { get; }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string name;
            public Instance(string name) { this.name = name; }
            /// <summary>
            /// Writes only to the console, with no timestamp; MelonLoader also stamps the time and
            /// writes its log file.
            /// </summary>
            public void Msg(string text) => Console.WriteLine("[" + name + "] " + text);
            public void Error(string text) => Console.WriteLine("[" + name + "] [ERROR] " + text);
        }
    }

    public abstract class MelonMod
    {
        protected MelonMod()
        {
            var info = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
            LoggerInstance = new MelonLogger.Instance(info.Name);
            HarmonyInstance = new Harmony(info.Name);
        }
        public MelonLogger.Instance LoggerInstance { get; }
        public Harmony HarmonyInstance { get; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnApplicationQuit() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class HarmonyExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
