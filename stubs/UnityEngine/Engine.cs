// Stand-in for Unity's player loop, Time, Debug and Resources: Engine.Step runs one frame of the live behaviours.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine
{
    public static partial class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static float s_deltaTime;
        private static float s_unscaledDeltaTime;
        internal static bool s_inFixedStep;

        public static float time { get; internal set; }

        public static float deltaTime => s_inFixedStep ? fixedDeltaTime : s_deltaTime;

        public static float unscaledDeltaTime => s_unscaledDeltaTime;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float fixedTime { get; internal set; }

        public static int frameCount { get; internal set; }

        public static float timeScale { get; set; } = 1f;

        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt)
        {
            s_unscaledDeltaTime = dt;
            s_deltaTime = dt * timeScale;
            time += s_deltaTime;
            frameCount++;
        }
    }

    // The host's frame loop: Step(dt) runs one frame of every live behaviour the way the player loop does.
    public static class Engine
    {
        private sealed class Pending
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
            public float Repeat;
        }

        private static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> s_liveSet = new HashSet<MonoBehaviour>();
        private static readonly List<Pending> s_invokes = new List<Pending>();
        private static readonly List<(Object Target, float Due)> s_destroys = new List<(Object, float)>();

        internal static void Register(MonoBehaviour b)
        {
            if (s_liveSet.Add(b)) s_live.Add(b);
        }

        internal static void Unregister(MonoBehaviour b)
        {
            if (s_liveSet.Remove(b)) s_live.Remove(b);
        }

        // Runs one frame: Start for new behaviours, FixedUpdate and the physics step, Update, due Invoke calls, the animators' step,
        // LateUpdate, the cameras' pre-cull and drawing, and the destroys that came due.
        public static void Step(float dt)
        {
            Time.Advance(dt);
            RunStarts();
            Time.fixedDeltaTime = dt * Time.timeScale;
            Time.fixedTime = Time.time;
            Time.s_inFixedStep = true;
            try
            {
                Send("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            finally
            {
                Time.s_inFixedStep = false;
            }
            RunStarts();
            Send("Update");
            RunInvokes();
            Animator.Evaluate();
            Send("LateUpdate");
            Graphics.RenderFrame();
            Flush();
            Input.EndFrame();
        }

        // A key tapped by the host: down (and held) during the next frame, released after it.
        public static void PressKey(KeyCode key) => Input.Press(key, true);

        // A key held down or let go by the host (e.g. shift while clicking).
        public static void HoldKey(KeyCode key, bool held) => Input.Hold(key, held);

        // Carries out the Destroy calls that are due (Step does this at the end of every frame).
        public static void Flush()
        {
            var due = s_destroys.Where(d => d.Due <= Time.time).ToList();
            s_destroys.RemoveAll(d => d.Due <= Time.time);
            foreach (var d in due)
            {
                if (d.Target) d.Target.DestroyNow();
            }
        }

        internal static void ScheduleDestroy(Object target, float delay)
        {
            s_destroys.Add((target, Time.time + Math.Max(0f, delay)));
        }

        private static void RunStarts()
        {
            foreach (var b in s_live.ToArray())
            {
                if (!b.engineStarted && b.engineLive)
                {
                    b.engineStarted = true;
                    b.Send("Start");
                }
            }
        }

        private static void Send(string message)
        {
            foreach (var b in s_live.ToArray())
            {
                if (b.engineLive && b.engineStarted) b.Send(message);
            }
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float repeat)
        {
            s_invokes.Add(new Pending { Target = target, Method = method, Due = Time.time + delay, Repeat = repeat });
        }

        internal static void CancelInvokes(MonoBehaviour target, string method)
        {
            s_invokes.RemoveAll(p => ReferenceEquals(p.Target, target) && (method == null || p.Method == method));
        }

        private static void RunInvokes()
        {
            foreach (var p in s_invokes.OrderBy(p => p.Due).ToList())
            {
                if (!s_invokes.Contains(p) || p.Due > Time.time) continue;
                if (!p.Target)
                {
                    s_invokes.Remove(p);
                    continue;
                }
                if (!p.Target.gameObject.activeInHierarchy) continue;
                if (p.Repeat > 0f) p.Due += p.Repeat;
                else s_invokes.Remove(p);
                var m = MonoBehaviour.Message(p.Target.GetType(), p.Method);
                if (m != null) p.Target.Send(p.Method);
                else Debug.LogError("Trying to Invoke method: " + p.Target.GetType().Name + "." + p.Method + " couldn't be called.");
            }
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => System.Console.Error.WriteLine(message);

        public static void LogException(Exception exception) => System.Console.Error.WriteLine(exception);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.LiveObjects().OfType<T>().ToArray();
        }
    }
}
