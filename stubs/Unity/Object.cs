// Stand-in for Unity's object model (plain stand-in, no engine behind it): objects with names, hide
// flags and instance ids, game objects whose components get Awake and OnDestroy, and the
// application's version.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public class Object
    {
        static int _lastId;
        readonly int _id = Interlocked.Increment(ref _lastId);
        bool _destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return _id; }

        /// <summary>
        /// Destruction happens at once, a game object's OnDestroy calls included, where Unity
        /// delays the actual destruction until after the current frame's update.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            obj._destroyed = true;
            obj.OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }

        // A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a._destroyed, bGone = b is null || b._destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return _id; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component
        {
            var component = Activator.CreateInstance<T>();
            component.gameObject = this;
            _components.Add(component);
            Call(component, "Awake");
            return component;
        }

        /// <summary>
        /// Searches only this object's own components and ignores includeInactive; Unity also
        /// searches child objects.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            foreach (var c in _components)
                if (c is T t && c != null) return t;
            return null;
        }

        private protected override void OnDestroyed()
        {
            foreach (var c in _components)
            {
                Call(c, "OnDestroy");
                Destroy(c);
            }
        }

        static void Call(Component component, string message)
        {
            for (var t = component.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(component, null); return; }
            }
        }
    }

    public static class Application
    {
        /// <summary>
        /// A fixed string, where Unity returns the project's version.
        /// </summary>
        public static string version => "stand-in";
    }
}
