// Stand-in for the Unity engine (UnityEngine): objects, components and the calls the plug-in
// makes, with time, randomness and networking the host drives. Not the engine itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool destroyed;

        public static implicit operator bool(Object obj)
        {
            return obj is not null && !obj.destroyed;
        }

        /// <summary>
        /// Only a GameObject can be copied here, the rotation is ignored, and the cloned components
        /// get no Awake call; Unity clones any Object, applies the rotation and runs Awake on the
        /// copy's components.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject;
            GameObject copy = new GameObject(source.name + "(Clone)");
            copy.transform.position = position;
            foreach (Component component in source.components.Where(c => c is not Transform))
            {
                copy.Attach((Component)((Object)component).MemberwiseClone());
            }
            return copy as T;
        }

        // Immediate rather than at the end of the frame; OnDestroy runs as Unity runs it.
        public static void Destroy(Object obj)
        {
            IEnumerable<Object> dying = obj is GameObject gameObject ? gameObject.components.Append<Object>(gameObject) : new[] { obj };
            foreach (Object each in dying.Where(o => o).ToArray())
            {
                each.destroyed = true;
                each.Call("OnDestroy");
            }
        }

        internal void Call(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            // Only Awake runs here, whereas Unity also calls OnEnable right after it on an active
            // object.
            component.Call("Awake");
            return component;
        }

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SendMessage(string methodName)
        {
            // A message that no component handles is silently skipped here, while Unity by default
            // logs an error.
            foreach (Component component in components.ToArray())
            {
                component.Call(methodName);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class ScriptableObject : Object
    {
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion
    {
        public static readonly Quaternion identity = new Quaternion();
    }

    public static class Mathf
    {
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }

    // The host advances both.
    public static class Time
    {
        public static float time;
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Random
    {
        private static System.Random generator = new System.Random();

        public static float value => (float)generator.NextDouble();

        public static void InitState(int seed)
        {
            generator = new System.Random(seed);
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active;
        public static readonly List<GameObject> spawnedObjects = new List<GameObject>();

        public static void Spawn(GameObject obj)
        {
            spawnedObjects.Add(obj);
        }

        public static void Destroy(GameObject obj)
        {
            spawnedObjects.Remove(obj);
            Object.Destroy(obj);
        }
    }
}
