// Stand-in for the Unity engine: objects, game objects and components, with the members the plugin,
// the other stand-ins and the host use. It renders nothing and runs no frames.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            _components.Add(c);
            // The engine calls a component's Awake, private or not, as soon as it is added.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in _components)
            {
                if (c is T t) return t;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }
}
