// Stand-in for Unity's player loop: Time, Behaviour/MonoBehaviour, coroutines and the Update/LateUpdate frame the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        // Summed in double so many small steps do not drift (ten 0.1 s frames make exactly 1 s).
        static double elapsed;

        public static float time => (float)elapsed;

        public static float deltaTime { get; private set; }

        public static int frameCount { get; private set; }

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        internal static void Advance(float delta)
        {
            deltaTime = delta;
            elapsed += delta;
            frameCount++;
        }

        internal static void Reset()
        {
            elapsed = 0;
            deltaTime = 0;
            frameCount = 0;
            clock.Restart();
        }
    }

    public class YieldInstruction
    {
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        // Nested IEnumerators run on top of the one that yielded them.
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Coroutine waitingOn;
        internal float resumeAt;
        internal int lastFrame;
        internal bool done;

        internal Coroutine()
        {
        }
    }

    public class Behaviour : Component
    {
        [field: SerializeField]
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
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

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.done = true;
            }
        }

        public void StopAllCoroutines() => EngineLoop.StopAll(this);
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
                if (!co.done && co.lastFrame != Time.frameCount)
                {
                    co.lastFrame = Time.frameCount;
                    Advance(co);
                }
            }
            coroutines.RemoveAll(c => c.done);
            Run(snapshot, "LateUpdate");
        }

        public static void Reset()
        {
            behaviours.Clear();
            coroutines.Clear();
            Object.live.Clear();
            RenderTexture.active = null;
            Time.Reset();
        }

        static void Run(MonoBehaviour[] snapshot, string method)
        {
            foreach (MonoBehaviour b in snapshot)
            {
                if (!b.destroyed && b.enabled && b.go.activeInHierarchy)
                {
                    Call(b, method);
                }
            }
        }

        // Called through reflection so Harmony patches on the message method run.
        internal static void Call(MonoBehaviour b, string method)
        {
            MethodInfo m = Find(b.GetType(), method);
            if (m == null)
            {
                return;
            }
            try
            {
                m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException ?? e);
            }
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

        // Unity logs the exception and carries on; so does the stand-in.
        static void Report(Exception e) => Console.Error.WriteLine(e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace);

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (owner.go == null || !owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, lastFrame = Time.frameCount };
            co.stack.Push(routine);
            coroutines.Add(co);
            // The first step runs at once, as in Unity.
            Advance(co);
            return co;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines)
            {
                if (ReferenceEquals(co.owner, owner))
                {
                    co.done = true;
                }
            }
        }

        // Runs the coroutine until it yields something that waits.
        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                if (co.owner.destroyed || !co.owner.go.activeInHierarchy)
                {
                    co.done = true;
                    return;
                }
                if (co.waitingOn != null)
                {
                    if (!co.waitingOn.done)
                    {
                        return;
                    }
                    co.waitingOn = null;
                }
                if (Time.time < co.resumeAt)
                {
                    return;
                }
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Report(e);
                    co.done = true;
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    co.done = co.stack.Count == 0;
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        co.resumeAt = Time.time + wait.seconds;
                        return;
                    case Coroutine other:
                        co.waitingOn = other;
                        continue;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    default:
                        // null and anything else: resume next frame.
                        return;
                }
            }
        }
    }
}
