// Stand-in for UnityEngine (the engine, which cannot be had here): MonoBehaviour, coroutines, Time and
// the frame loop that drives them (stand-in only: FrameLoop.Step and FrameLoop.Run).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        // Runs the routine to its first yield at once; the frame loop carries on with it.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Advance();
            coroutines.RemoveAll(c => c.done);
            return coroutine;
        }

        // Drops this behaviour's coroutines without disposing them: their finally blocks do not run.
        public void StopAllCoroutines()
        {
            coroutines.ForEach(c => c.done |= ReferenceEquals(c.owner, this));
            coroutines.RemoveAll(c => c.done);
        }

        // Resumes every coroutine that waited for this frame, or whose operation is done.
        internal static void StepCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done || c.yieldedFrame >= FrameLoop.Frame || (c.waitFor != null && !c.waitFor.isDone)) continue;
                c.waitFor = null;
                if (c.owner == null) c.done = true;
                else c.Advance();
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal override void Disabled(bool deactivated)
        {
            Messages.Send(this, "OnDisable");
            if (deactivated) StopAllCoroutines();
        }

        internal override void Destroying(bool wasActive)
        {
            if (wasActive && enabled) Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
            StopAllCoroutines();
        }
    }

    // A running routine: a stack of enumerators, the innermost on top.
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal AsyncOperation waitFor;
        internal int yieldedFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        // Runs to the next waiting yield (null: a frame; an AsyncOperation). Nested enumerators run at once; an exception ends it.
        internal void Advance()
        {
            while (!done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Messages.Report(e);
                    break;
                }
                if (!more)
                {
                    stack.Pop();
                }
                else if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                }
                else
                {
                    waitFor = top.Current as AsyncOperation;
                    yieldedFrame = FrameLoop.Frame;
                    return;
                }
            }
            done = true;
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    // Stand-in only: the engine's player loop, stepped by hand.
    public static class FrameLoop
    {
        public static float FrameSeconds = 1f / 60f;
        internal static double Clock;
        internal static int Frame;

        // Time moves on; Update, coroutines, LateUpdate for the behaviours live at the start; then the due destructions.
        public static void Step(float deltaTime)
        {
            Frame++;
            Clock += deltaTime;
            Time.time = Time.unscaledTime = (float)Clock;
            Time.deltaTime = deltaTime;
            var behaviours = new List<MonoBehaviour>();
            foreach (Object o in Object.Live)
            {
                if (o is MonoBehaviour behaviour && behaviour.InPlay) behaviours.Add(behaviour);
            }
            Send(behaviours, "Update");
            MonoBehaviour.StepCoroutines();
            Send(behaviours, "LateUpdate");
            Object.ProcessDestroys();
        }

        // Steps whole frames of FrameSeconds until the seconds have passed (at least one frame).
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / FrameSeconds - 1e-4));
            for (int i = 0; i < frames; i++)
            {
                Step(FrameSeconds);
            }
        }

        private static void Send(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.InPlay && behaviour.enabled) Messages.Send(behaviour, message);
            }
        }
    }

    // Calls the engine messages (Awake, Update, OnDestroy ...) by reflection, looked up once per type.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> found = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour target, string message)
        {
            Type type = target.GetType();
            if (!found.TryGetValue((type, message), out MethodInfo method))
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
                }
                found[(type, message)] = method;
            }
            try
            {
                method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        internal static void Report(Exception e) => Console.Out.WriteLine("[exception] " + e);
    }
}
