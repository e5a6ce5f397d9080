// Stand-in for BepInEx's loader: finds [BepInPlugin] types and adds each to one host object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        static GameObject manager;

        // Loads every *.dll in the folder and its subfolders, then its plug-ins.
        public static List<BaseUnityPlugin> LoadPlugins(string pluginsDir)
        {
            var plugins = new List<BaseUnityPlugin>();
            foreach (string dll in Directory.GetFiles(pluginsDir, "*.dll", SearchOption.AllDirectories))
            {
                Assembly asm;
                try
                {
                    asm = Assembly.LoadFrom(dll);
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                plugins.AddRange(LoadPlugins(asm));
            }
            return plugins;
        }

        public static List<BaseUnityPlugin> LoadPlugins(Assembly asm)
        {
            Type[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            var plugins = new List<BaseUnityPlugin>();
            // Plug-ins load in file and type order, and a repeated GUID loads again; unlike
            // BepInEx, this stub reads no BepInDependency, BepInIncompatibility or BepInProcess
            // attributes, so it neither orders plug-ins by dependency nor skips any.
            foreach (Type type in types)
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    continue;
                }
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                try
                {
                    // AddComponent runs the plug-in's Awake.
                    plugins.Add((BaseUnityPlugin)Host().AddComponent(type));
                }
                catch (Exception e)
                {
                    log.LogError($"Error loading [{meta.Name}]: {e}");
                }
            }
            return plugins;
        }

        // The one host object, kept across scene loads.
        static GameObject Host()
        {
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            return manager;
        }
    }
}
