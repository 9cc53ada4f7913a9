// Stand-in for the UnityEngine assembly, not Unity itself: the few engine types the mod calls,
// plus EngineLoop, the frame loop that the example host and the tests drive in place of the
// Unity player (Awake/OnEnable on AddComponent, Start before the first Update, then Update,
// coroutines, LateUpdate and OnGUI each frame; OnDestroy on Destroy and at quit).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj) => EngineLoop.Destroy(obj);

        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            EngineLoop.gameObjects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { name = name };
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Attach(mb);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in components)
                if (c is T t && !c.destroyed) return t;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float resumeAt;
        internal Coroutine waitingOn;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(co);
            // Unity runs a new coroutine up to its first yield at once.
            EngineLoop.Advance(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in EngineLoop.coroutines)
                if (co.owner == (object)this) co.done = true;
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; } = true;

        // Runs OnApplicationQuit on every behaviour, then tears every object down (OnDestroy),
        // as the player does when it exits.
        public static void Quit()
        {
            if (!isPlaying) return;
            foreach (MonoBehaviour mb in EngineLoop.behaviours.ToArray())
                EngineLoop.Call(mb, "OnApplicationQuit");
            isPlaying = false;
            foreach (GameObject go in EngineLoop.gameObjects.ToArray())
                EngineLoop.Destroy(go);
        }
    }

    // The player's frame loop, driven by the host: Step runs one frame.
    public static class EngineLoop
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float deltaTime = 1f / 60f)
        {
            if (!Application.isPlaying) return;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.destroyed || !mb.enabled || mb.started) continue;
                mb.started = true;
                Call(mb, "Start");
            }
            ForEachLive("Update");
            foreach (Coroutine co in coroutines.ToArray())
                if (!co.done && co.waitingOn == null && Time.time >= co.resumeAt) Advance(co);
            coroutines.RemoveAll(c => c.done);
            ForEachLive("LateUpdate");
            ForEachLive("OnGUI");
        }

        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0; t < seconds && Application.isPlaying; t += deltaTime) Step(deltaTime);
        }

        private static void ForEachLive(string method)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.destroyed && mb.enabled && mb.started) Call(mb, method);
        }

        internal static void Attach(MonoBehaviour mb)
        {
            behaviours.Add(mb);
            Call(mb, "Awake");
            if (!mb.destroyed && mb.enabled) Call(mb, "OnEnable");
        }

        internal static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Component c in go.components.ToArray()) Destroy(c);
                go.destroyed = true;
                gameObjects.Remove(go);
                return;
            }
            if (obj is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                behaviours.Remove(mb);
                mb.destroyed = true;
                Call(mb, "OnDestroy");
                return;
            }
            obj.destroyed = true;
        }

        // Resumes a coroutine until it yields something that waits, or ends.
        internal static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                if (co.owner.destroyed) { co.done = true; break; }
                IEnumerator top = co.stack.Peek();
                if (!top.MoveNext())
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); break; }
                    continue;
                }
                object y = top.Current;
                if (y is WaitForSeconds w) { co.resumeAt = Time.time + w.seconds; break; }
                if (y is WaitForSecondsRealtime wr) { co.resumeAt = Time.time + wr.seconds; break; }
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                if (y is Coroutine other && !other.done) { co.waitingOn = other; break; }
                co.resumeAt = Time.time + 0.0001f; // null or anything else: the next frame
                break;
            }
        }

        private static void Finish(Coroutine co)
        {
            co.done = true;
            foreach (Coroutine waiter in coroutines.ToArray())
            {
                if (waiter.waitingOn != co) continue;
                waiter.waitingOn = null;
                Advance(waiter);
            }
        }

        // Unity calls its messages by name, whatever their access.
        internal static void Call(MonoBehaviour mb, string method)
        {
            Type type = mb.GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo mi))
            {
                for (Type t = type; t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = mi;
            }
            if (mi == null) return;
            try { mi.Invoke(mb, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine("[Unity] " + type.Name + "." + method + ": " + e.InnerException); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // Files import the namespace; its members come with the files that call them.
    public static class SceneManager { }
}
