/*
 * Stand-in for the Unity engine, not the engine itself: only the members the mod calls, plus
 * StepFrame, with which the host side runs one engine frame.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// This stand-in loads no scenes, so no object is ever unloaded and there is nothing to keep.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        private static readonly List<GameObject> liveObjects = new List<GameObject>();
        private readonly List<MonoBehaviour> components = new List<MonoBehaviour>();
        public readonly string name;

        public GameObject(string name)
        {
            this.name = name;
            liveObjects.Add(this);
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            components.Add(component);
            return component;
        }

        /// <summary>
        /// Host side: one engine frame, in which each component's Start runs once before its first
        /// Update, and Update runs every frame.
        /// </summary>
        public static void StepFrame()
        {
            foreach (var component in liveObjects.SelectMany(o => o.components).ToList())
                component.RunFrame();
        }
    }

    public class MonoBehaviour : Object
    {
        private bool started;

        internal void RunFrame()
        {
            if (!started)
            {
                started = true;
                Call("Start");
            }
            Call("Update");
        }

        /// <summary>
        /// The engine finds the message methods by name, private ones included.
        /// </summary>
        private void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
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
}
