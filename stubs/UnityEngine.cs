// Stand-in for the Unity engine: only the objects, components and assets that the plug-in, the replacements and the example touch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";

        // As in Unity, destroying a GameObject runs OnDestroy on each of its components.
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
                foreach (Component component in gameObject.components.ToList())
                    Message(component, "OnDestroy");
        }

        internal static void Message(Component component, string method) =>
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
    }

    public class Component : Object
    {
        public GameObject gameObject = null!;
    }

    public class MonoBehaviour : Component
    {
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name) => this.name = name;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // As in Unity, a component's Awake runs as soon as it is added.
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType)!;
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            Message(component, "Awake");
            return component;
        }

        public T? GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Texture2D : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class SpriteRenderer : Component
    {
    }

    public enum KeyCode
    {
        None,
        Return,
        Escape,
        Space
    }

    // The art is missing: a bundle's contents are not read, and each asset is a bare GameObject named after it.
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromStream(Stream stream) => new();

        public T LoadAsset<T>(string name) where T : Object => (T)(Object)new GameObject(name);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine(message);
    }
}
