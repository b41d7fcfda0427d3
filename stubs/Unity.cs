// Stand-in for the Unity engine: objects that Resources can find, game objects whose components
// wake on AddComponent, coroutines waiting on a simulated clock that moves only when the host
// calls Time.StepFrame, and the few UI and TextCore types the text stand-in needs. It renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }

    public class Object
    {
        private static readonly List<Object> _all = new List<Object>();
        private static int _nextId;
        private readonly int _id = ++_nextId;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public Object() { _all.Add(this); }
        public int GetInstanceID() => _id;
        // There are no scenes to unload in the stand-in, so every object already outlives them.
        public static void DontDestroyOnLoad(Object target) { }
        internal static T[] FindAll<T>() => _all.OfType<T>().ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }

    public class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }

        // Creates the component and calls its Awake, private or not, as Unity does.
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this, name = name };
            for (var t = typeof(T); t != null; t = t.BaseType)
            {
                var awake = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public |
                                                 BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (awake != null) { awake.Invoke(c, null); break; }
            }
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<(IEnumerator routine, float resumeAt)> _routines =
            new List<(IEnumerator, float)>();

        // Runs the routine up to its first yield now, as Unity does, and the rest on later frames.
        public void StartCoroutine(IEnumerator routine) => Resume(routine);

        private static void Resume(IEnumerator routine)
        {
            if (routine.MoveNext())
                _routines.Add((routine, Time.time + ((routine.Current as WaitForSeconds)?.seconds ?? 0f)));
        }

        internal static void RunDue()
        {
            var due = _routines.Where(r => r.resumeAt <= Time.time).ToList();
            _routines.RemoveAll(due.Contains);
            foreach (var r in due) Resume(r.routine);
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; private set; }

        // The host's one call: a frame of deltaTime seconds passes and due coroutines go on.
        public static void StepFrame(float deltaTime)
        {
            time += deltaTime;
            MonoBehaviour.RunDue();
        }
    }

    public class Font : Object { }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        // Unity would rebuild the mesh on its next update; the stand-in has no renderer to tell.
        public virtual void SetAllDirty() { }
    }
}

namespace UnityEngine.TextCore
{
    public class Glyph
    {
        public uint index;
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA }
}
