// Stand-in for Unity's player loop: Time, MonoBehaviour, coroutines and the Update/LateUpdate frame the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        // Summed in double so many small steps do not drift (ten 0.1 s frames make exactly 1 s).
        static double elapsed;

        public static float time => (float)elapsed;

        public static float deltaTime { get; private set; }

        internal static void Advance(float delta)
        {
            deltaTime = delta;
            elapsed += delta;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal float resumeAt;
        internal bool done;

        internal Coroutine()
        {
        }
    }

    public class MonoBehaviour : Component
    {
        bool awoken;

        internal void CallAwake()
        {
            if (!awoken)
            {
                awoken = true;
                EngineLoop.Call(this, "Awake");
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(routine);
    }

    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(MonoBehaviour b) => behaviours.Add(b);

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            behaviours.RemoveAll(b => b.destroyed);
            Object.Sweep();
            // Snapshots: behaviours and coroutines added during this frame wait for the next one.
            MonoBehaviour[] snapshot = behaviours.ToArray();
            Run(snapshot, "Update");
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (!co.done)
                {
                    Advance(co);
                }
            }
            coroutines.RemoveAll(c => c.done);
            Run(snapshot, "LateUpdate");
        }

        static void Run(MonoBehaviour[] snapshot, string method)
        {
            foreach (MonoBehaviour b in snapshot)
            {
                if (!b.destroyed && b.go.activeInHierarchy)
                {
                    Call(b, method);
                }
            }
        }

        // Called through reflection so Harmony patches on the message method run.
        internal static void Call(MonoBehaviour b, string method)
        {
            Find(b.GetType(), method)?.Invoke(b, null);
        }

        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found))
            {
                return found;
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
            }
            methods[(type, name)] = found;
            return found;
        }

        internal static Coroutine Start(IEnumerator routine)
        {
            var co = new Coroutine { routine = routine };
            coroutines.Add(co);
            // The first step runs at once, as in Unity.
            Advance(co);
            return co;
        }

        // Runs the coroutine's next step once its wait is over; the only thing yielded is WaitForSeconds.
        static void Advance(Coroutine co)
        {
            if (Time.time < co.resumeAt)
            {
                return;
            }
            if (co.routine.MoveNext())
            {
                co.resumeAt = Time.time + ((WaitForSeconds)co.routine.Current).seconds;
            }
            else
            {
                co.done = true;
            }
        }
    }
}
