// Stand-in for BepInEx's loader: puts each plug-in class of an assembly on a new GameObject and
// calls its Awake, as the real loader does when the game starts.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static void LoadPlugins(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;

                var plugin = (BaseUnityPlugin)new GameObject(info.Name).AddComponent(type);
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
            }
        }
    }
}
