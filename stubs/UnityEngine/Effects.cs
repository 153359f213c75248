// Stand-in for Unity's ParticleSystem (its settings and emitted particles, not simulated further) and Animator (parameters, and triggers that move it into the state of their name).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public sealed partial class ParticleSystem : Component
    {
        private ParticleSystemSimulationSpace m_SimulationSpace;
        private ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        private int m_MaxParticles = 1000;
        private bool m_EmissionEnabled = true;
        private float m_RateOverTime = 10f;
        private bool m_TrailsEnabled;
        [NonSerialized] private bool m_Playing;
        private float m_StartLifetime = 5f;
        [NonSerialized] private readonly List<(EmitParams Particle, float Born)> m_Emitted = new List<(EmitParams, float)>();

        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public TrailModule trails => new TrailModule(this);

        /// <summary>
        /// Only sets a flag; nothing plays, unlike Unity, which starts emitting and simulating.
        /// </summary>
        public void Play() => m_Playing = true;

        public void Emit(EmitParams emitParams, int count)
        {
            // Particles neither move nor age between calls: expired ones drop out only when Emit
            // runs again, and the count stops at maxParticles; Unity instead simulates them every
            // frame.
            m_Emitted.RemoveAll(p => Time.time - p.Born > m_StartLifetime);
            for (int i = 0; i < count && m_Emitted.Count < m_MaxParticles; i++) m_Emitted.Add((emitParams, Time.time));
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }

            public Vector3 velocity { get; set; }

            public bool applyShapeToPosition { get; set; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }

            public float constant { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system)
            {
                m_System = system;
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get => m_System.m_SimulationSpace;
                set => m_System.m_SimulationSpace = value;
            }

            public ParticleSystemScalingMode scalingMode
            {
                get => m_System.m_ScalingMode;
                set => m_System.m_ScalingMode = value;
            }

            public int maxParticles
            {
                get => m_System.m_MaxParticles;
                set => m_System.m_MaxParticles = value;
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_System;

            internal EmissionModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get => m_System.m_EmissionEnabled;
                set => m_System.m_EmissionEnabled = value;
            }

            public MinMaxCurve rateOverTime
            {
                get => new MinMaxCurve(m_System.m_RateOverTime);
                // Only the constant is kept, unlike Unity's curve, which also holds its mode and
                // curves.
                set => m_System.m_RateOverTime = value.constant;
            }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem m_System;

            internal TrailModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get => m_System.m_TrailsEnabled;
                set => m_System.m_TrailsEnabled = value;
            }
        }
    }

    public sealed partial class ParticleSystemRenderer : Renderer
    {
        internal override Mesh DrawnMesh => null;
    }

    public partial class Animator : Behaviour
    {
        private static readonly Dictionary<string, int> s_hashes = new Dictionary<string, int>();
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        private static readonly List<Animator> s_animating = new List<Animator>();

        private bool m_ApplyRootMotion;
        private bool m_FireEvents = true;
        [NonSerialized] private readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        [NonSerialized] private readonly List<int> m_Triggers = new List<int>();
        [NonSerialized] private int m_State;

        public static int StringToHash(string name)
        {
            if (s_hashes.TryGetValue(name, out int id)) return id;
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            s_names[(int)h] = name;
            return s_hashes[name] = (int)h;
        }

        public bool applyRootMotion
        {
            get => m_ApplyRootMotion;
            set => m_ApplyRootMotion = value;
        }

        public bool fireEvents
        {
            get => m_FireEvents;
            set => m_FireEvents = value;
        }

        public void SetFloat(int id, float value) => m_Floats[id] = value;

        public float GetFloat(int id) => m_Floats.TryGetValue(id, out var v) ? v : 0f;

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));

        public void SetTrigger(int id)
        {
            if (!m_Triggers.Contains(id)) m_Triggers.Add(id);
        }

        // The state it plays: each state is named after the trigger that leads into it ("" before any).
        public string CurrentState => s_names.TryGetValue(m_State, out string name) ? name : "";

        internal override void BecameLive() => s_animating.Add(this);

        internal override void BecameDead() => s_animating.Remove(this);

        // The frame's animation step: every live animator takes up the triggers set since, each one moving it into its state.
        internal static void Evaluate()
        {
            foreach (Animator animator in s_animating.ToArray())
            {
                // With no controller, each trigger jumps straight to a state of its name, and the
                // last one set in the frame wins, unlike Unity, where the controller's transitions
                // decide what a trigger does.
                foreach (int id in animator.m_Triggers) animator.m_State = id;
                animator.m_Triggers.Clear();
            }
        }

    }
}
