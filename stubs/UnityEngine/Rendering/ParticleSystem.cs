// Engine stand-in (stubs/): plain headless replacement for the engine's particle systems (state and counts as set, nothing simulated); not the engine's code.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin { get; set; }
            public float constantMax { get; set; }

            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color { get; set; }

            public MinMaxGradient(Color color) : this() { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        // Module settings are value fields on the system, so a cloned system copies them.
        internal struct MainData
        {
            public MinMaxCurve startLifetime, startSpeed, startSize;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles;
        }

        MainData _main = new MainData { startLifetime = 5f, startSpeed = 5f, startSize = 1f, startColor = Color.white, maxParticles = 1000 };
        MinMaxCurve _rateOverTime = 10f;
        ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        float _shapeRadius = 1f;
        bool _playing = true;   // a new system plays on awake
        int _count;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public bool isPlaying => _playing;
        public int particleCount => _count;

        /// <summary>
        /// withChildren is ignored, and playing starts no emission, since particleCount changes
        /// only through Emit and Stop.
        /// </summary>
        public void Play(bool withChildren = true) => _playing = true;

        /// <summary>
        /// withChildren is ignored; because nothing ages, StopEmitting leaves particleCount as it
        /// was, and only StopEmittingAndClear zeroes it.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            _playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _count = 0;
        }

        /// <summary>
        /// Unlike Unity, the emitted particles never die: the count only grows, capped at
        /// maxParticles, so 995 plus Emit(10) with the default cap of 1000 gives 1000, and a
        /// negative count adds nothing.
        /// </summary>
        public void Emit(int count) => _count = Math.Min(_main.maxParticles, _count + Math.Max(0, count));

        public struct MainModule
        {
            readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public MinMaxCurve startLifetime { get => _s._main.startLifetime; set => _s._main.startLifetime = value; }
            public MinMaxCurve startSpeed { get => _s._main.startSpeed; set => _s._main.startSpeed = value; }
            public MinMaxCurve startSize { get => _s._main.startSize; set => _s._main.startSize = value; }
            public MinMaxGradient startColor { get => _s._main.startColor; set => _s._main.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._main.simulationSpace; set => _s._main.simulationSpace = value; }
            public int maxParticles { get => _s._main.maxParticles; set => _s._main.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public MinMaxCurve rateOverTime { get => _s._rateOverTime; set => _s._rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) { _s = s; }
            public ParticleSystemShapeType shapeType { get => _s._shapeType; set => _s._shapeType = value; }
            public float radius { get => _s._shapeRadius; set => _s._shapeRadius = value; }
        }
    }
}
