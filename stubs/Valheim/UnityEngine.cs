// Plain stand-in for the Unity engine: only what the plug-in and its host calls, with the plain
// behaviour that the plug-in relies on. It is not Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None
    }

    /// <summary>
    /// Destroyed objects do not compare equal to null here, unlike Unity, whose Object overrides ==
    /// for that.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
                component.Call("OnDestroy");
            }
            else if (obj is GameObject go)
            {
                Scene.s_objects.Remove(go);
                foreach (Component c in go.m_components.ToArray())
                    c.Call("OnDestroy");
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Scene.s_objects.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.GetComponents<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public readonly Transform transform = new Transform();

        public GameObject(string name)
        {
            this.name = name;
            Scene.s_objects.Add(this);
        }

        public bool activeInHierarchy => m_active && Scene.s_objects.Contains(this);

        public void SetActive(bool value)
        {
            m_active = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            m_components.Add(component);
            // Awake runs here even on an inactive object, unlike Unity, which waits until the
            // object is active.
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return m_components.OfType<T>().ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        // The engine calls a component's own Awake, Update and OnDestroy, public or not.
        internal void Call(string method)
        {
            MethodInfo m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            m?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform
    {
        public Vector3 position;
    }

    // The engine's main loop, which the host drives here: one frame at a time.
    public static class Scene
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();

        public static void RunFrame()
        {
            Time.time += Time.deltaTime;
            foreach (GameObject go in s_objects.ToArray())
            {
                if (!go.activeInHierarchy)
                    continue;
                // Only Update is called, never Start, unlike Unity, which calls Start once before
                // a script's first Update.
                foreach (MonoBehaviour behaviour in go.GetComponents<MonoBehaviour>())
                    behaviour.Call("Update");
            }
        }

        public static void Clear()
        {
            foreach (GameObject go in s_objects.ToArray())
                Object.DestroyImmediate(go);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            float distance = Distance(current, target);
            if (distance <= maxDistanceDelta)
                return target;
            float f = maxDistanceDelta / distance;
            return new Vector3(current.x + (target.x - current.x) * f, current.y + (target.y - current.y) * f,
                current.z + (target.z - current.z) * f);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Both are plain writable fields here, set by the host, unlike Unity, where they are
        /// read-only and kept by the engine.
        /// </summary>
        public static float time;
        public static float deltaTime = 0.1f;
    }
}
