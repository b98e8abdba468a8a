// Stand-in for BepInEx's Chainloader (no BepInEx here): the loaded plug-ins, and LoadPlugin(dll) that starts one as BepInEx would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Stand-in only: loads the assembly, finds its [BepInPlugin] BaseUnityPlugin, and adds it to a new GameObject (Awake runs there).
        public static BaseUnityPlugin LoadPlugin(string dllPath)
        {
            string name = AssemblyName.GetAssemblyName(dllPath).Name;
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(dllPath);
            Type[] types;
            try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var type = types.FirstOrDefault(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false));
            if (type == null) throw new InvalidOperationException("No BepInPlugin in " + dllPath);
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            var go = new GameObject(meta.GUID);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var plugin = (BaseUnityPlugin)go.AddComponent(type);
            PluginInfos[meta.GUID] = plugin.Info;
            return plugin;
        }
    }
}
