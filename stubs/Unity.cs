/*
 * Stand-in for the Unity engine, with only the members that the plug-in and the example host call.
 * Application.RunFrame exists in the stand-in alone: it plays one frame of the engine's loop.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Nothing is ever unloaded, so every object made stays findable.
        internal static readonly List<Object> Loaded = new List<Object>();

        public Object()
        {
            Loaded.Add(this);
        }
    }

    public class ScriptableObject : Object
    {
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Loaded.OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            component.Send("Awake");
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        private readonly List<(IEnumerator Routine, float Until)> coroutines = new List<(IEnumerator, float)>();

        /// <summary>Runs the routine to its first yield at once, as Unity does.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                coroutines.Add((routine, Time.unscaledTime + ((routine.Current as WaitForSeconds)?.Seconds ?? 0f)));
        }

        /// <summary>Calls a message method such as Awake or Update by name, private ones too.</summary>
        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }

        internal void ResumeCoroutines()
        {
            var due = coroutines.Where(c => c.Until <= Time.unscaledTime).ToList();
            coroutines.RemoveAll(due.Contains);
            foreach (var c in due)
                StartCoroutine(c.Routine);
        }
    }

    public class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }

        internal static void Advance(float seconds)
        {
            unscaledTime += seconds;
        }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return Down.Contains(key);
        }
    }

    public enum KeyCode
    {
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
    }

    public static class Application
    {
        public static void Quit()
        {
            foreach (var behaviour in Object.Loaded.OfType<MonoBehaviour>().ToList())
                behaviour.Send("OnApplicationQuit");
        }

        /// <summary>
        /// One frame: time moves on by the given seconds, the given keys are down for this frame,
        /// every behaviour gets Update, then each coroutine whose wait is over goes on.
        /// </summary>
        public static void RunFrame(float seconds, params KeyCode[] keys)
        {
            Time.Advance(seconds);
            Input.Down.UnionWith(keys);
            var behaviours = Object.Loaded.OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours)
                behaviour.Send("Update");
            foreach (var behaviour in behaviours)
                behaviour.ResumeCoroutines();
            Input.Down.Clear();
        }
    }
}
