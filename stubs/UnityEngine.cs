// Stand-in for UnityEngine: only the members that the plug-in and the host's part call. GameObjects
// hold their components in a list; Debug writes to the console.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            // Unlike Unity, which calls a MonoBehaviour's Awake as it is added, this stub calls
            // nothing, so the loader and the callers invoke Awake themselves.
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            m_components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)m_components.Find(c => c is T);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        // A component is named after its GameObject.
        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }

        public static int Min(int a, int b) { return a < b ? a : b; }

        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }

        public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); }

        public static void LogError(object message) { Console.WriteLine("[Error] " + message); }
    }
}
