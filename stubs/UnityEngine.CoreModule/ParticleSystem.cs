// Stand-in for UnityEngine.ParticleSystem (main, emission, shape and colour-over-lifetime modules),
// ParticleSystemRenderer, ParticleSystemForceField, Gradient and their enums. Plain: the settings
// are kept and no particle is simulated; particleCount follows the emission rate and lifetime over
// Time.time, so a stopped system empties once its last particles would have expired.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0
    }

    public enum ParticleSystemForceFieldShape
    {
        Sphere = 0
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = colorKeys;
            m_AlphaKeys = alphaKeys;
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private bool m_Playing;
        private bool m_Emitting;
        private float m_PlayStart, m_StopTime;
        private int m_CountAtStop;

        // The modules' settings.
        private bool m_Loop = true, m_PlayOnAwake = true;
        private MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_StartRotation = 0f, m_GravityModifier = 0f;
        private MinMaxGradient m_StartColor = Color.white;
        private ParticleSystemSimulationSpace m_SimulationSpace;
        private int m_MaxParticles = 1000;
        private MinMaxCurve m_RateOverTime = 10f;
        private ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        private float m_Radius = 1f;
        private bool m_ColorEnabled;
        private MinMaxGradient m_LifetimeColor = Color.white;

        /// <summary>A constant, or a random value between two constants.</summary>
        public struct MinMaxCurve
        {
            internal float m_Min, m_Max;

            public MinMaxCurve(float constant)
            {
                m_Min = constant;
                m_Max = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                m_Min = min;
                m_Max = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A colour or a gradient.</summary>
        public struct MinMaxGradient
        {
            internal Color m_Color;
            internal Gradient m_Gradient;

            public MinMaxGradient(Color color)
            {
                m_Color = color;
                m_Gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                m_Color = Color.white;
                m_Gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }

            public bool loop { get => m_System.m_Loop; set => m_System.m_Loop = value; }
            public bool playOnAwake { get => m_System.m_PlayOnAwake; set => m_System.m_PlayOnAwake = value; }
            public MinMaxCurve startLifetime { get => m_System.m_StartLifetime; set => m_System.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => m_System.m_StartSpeed; set => m_System.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => m_System.m_StartSize; set => m_System.m_StartSize = value; }
            public MinMaxCurve startRotation { get => m_System.m_StartRotation; set => m_System.m_StartRotation = value; }
            public MinMaxCurve gravityModifier { get => m_System.m_GravityModifier; set => m_System.m_GravityModifier = value; }
            public MinMaxGradient startColor { get => m_System.m_StartColor; set => m_System.m_StartColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_System.m_SimulationSpace; set => m_System.m_SimulationSpace = value; }
            public int maxParticles { get => m_System.m_MaxParticles; set => m_System.m_MaxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem system) { m_System = system; }

            public MinMaxCurve rateOverTime { get => m_System.m_RateOverTime; set => m_System.m_RateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_System;
            internal ShapeModule(ParticleSystem system) { m_System = system; }

            public ParticleSystemShapeType shapeType { get => m_System.m_ShapeType; set => m_System.m_ShapeType = value; }
            public float radius { get => m_System.m_Radius; set => m_System.m_Radius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_System;
            internal ColorOverLifetimeModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get => m_System.m_ColorEnabled; set => m_System.m_ColorEnabled = value; }
            public MinMaxGradient color { get => m_System.m_LifetimeColor; set => m_System.m_LifetimeColor = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        /// <summary>
        /// withChildren is ignored here and in Stop, so only this system changes; Unity also plays
        /// or stops child particle systems when it is true.
        /// </summary>
        public void Play(bool withChildren)
        {
            if (m_Playing && m_Emitting) return;
            m_CountAtStop = particleCount;
            m_Playing = true;
            m_Emitting = true;
            m_PlayStart = Time.time;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_CountAtStop = stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear ? 0 : particleCount;
            m_StopTime = Time.time;
            m_Emitting = false;
            m_Playing = m_CountAtStop > 0;
        }

        /// <summary>
        /// Live particles: while emitting, rate times the time since Play, capped by the longest
        /// lifetime and maxParticles; after Stop, the count at that moment dwindles to none over the
        /// longest lifetime.
        /// </summary>
        public int particleCount
        {
            // Unity counts particles it actually simulates, but here the count is worked out from
            // time, using the upper value of each MinMaxCurve: with rate 10 and lifetime 5, 2 s
            // after Play gives floor(10 × 2) = 20, and the count stops at 50 once 5 s have passed;
            // stopping at 20 and reading 2.5 s later gives ceil(20 × (1 − 2.5 / 5)) = 10.
            get
            {
                float life = Mathf.Max(0f, m_StartLifetime.m_Max);
                if (m_Emitting)
                {
                    float rate = Mathf.Max(0f, m_RateOverTime.m_Max);
                    float t = Mathf.Min(Time.time - m_PlayStart, life);
                    return Mathf.Min(m_MaxParticles, m_CountAtStop + Mathf.FloorToInt(rate * t));
                }
                if (m_CountAtStop == 0 || life <= 0f) return 0;
                float left = 1f - (Time.time - m_StopTime) / life;
                int n = left <= 0f ? 0 : Mathf.CeilToInt(m_CountAtStop * left);
                if (n == 0) m_Playing = false;
                return n;
            }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
    }

    public sealed class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape { get; set; } = ParticleSystemForceFieldShape.Sphere;
        public float startRange { get; set; }
        public float endRange { get; set; } = 1f;
    }
}
