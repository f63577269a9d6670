// Stand-in for UnityEngine.ParticleSystem and ParticleSystemRenderer: the system keeps its settings,
// play state and live particles (as set by SetParticles or Emit) so code and tests can read them.
// Particles are not simulated over time: they stay as they were last set, and nothing is drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
        }

        /// <summary>
        /// Only the constant mode exists here. Unity's MinMaxCurve can also hold curves and random
        /// ranges, so settings built from those cannot be expressed in this stub.
        /// </summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { this.constant = constant; }
            public float constant { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        // The modules are views onto their system, as in Unity: writing a copy writes the system.
        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }

            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpace; set => system.simulationSpace = value; }
            public MinMaxCurve startLifetime { get => system.startLifetime; set => system.startLifetime = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.shapeEnabled; set => system.shapeEnabled = value; }
        }

        /// <summary>
        /// playOnAwake is only stored here. isPlaying starts true whatever it says, while in Unity
        /// a system with playOnAwake off stays stopped until Play is called.
        /// </summary>
        bool playOnAwake = true, emissionEnabled = true, shapeEnabled = true;
        int maxParticles = 1000;
        ParticleSystemSimulationSpace simulationSpace;
        MinMaxCurve startLifetime = 5f;
        Particle[] live = Array.Empty<Particle>();
        int count;

        // A new system plays on its own unless told otherwise.
        public bool isPlaying { get; private set; } = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public void Play(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.isPlaying = true; }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in Systems(withChildren))
            {
                s.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.count = 0;
            }
        }

        public void Clear(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.count = 0; }

        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        // Adds count particles at the system's origin, up to maxParticles.
        public void Emit(int count)
        {
            // Unlike Unity, the shape module and the start size and start colour settings are not
            // applied. Every emitted particle sits exactly at the origin, with size 1, opaque
            // white and the full start lifetime.
            Vector3 at = simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero;
            for (int i = 0; i < count && this.count < maxParticles; i++)
                Append(new Particle
                {
                    position = at, startSize = 1f, startColor = new Color32(255, 255, 255, 255),
                    startLifetime = startLifetime.constant, remainingLifetime = startLifetime.constant
                });
        }

        // Replaces the live particles with the first size entries (all when size is negative).
        public void SetParticles(Particle[] particles, int size = -1)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            int n = Math.Min(size < 0 ? particles.Length : Math.Min(size, particles.Length), maxParticles);
            count = 0;
            for (int i = 0; i < n; i++) Append(particles[i]);
        }

        void Append(Particle p)
        {
            if (count == live.Length) Array.Resize(ref live, Math.Max(16, live.Length * 2));
            live[count++] = p;
        }

        // The world-space box around the live particles, each as a cube of its size.
        internal Bounds ParticleBounds()
        {
            if (count == 0) return new Bounds(transform.position, Vector3.zero);
            Bounds b = default;
            for (int i = 0; i < count; i++)
            {
                Vector3 at = simulationSpace == ParticleSystemSimulationSpace.World ? live[i].position : transform.TransformPoint(live[i].position);
                var one = new Bounds(at, Vector3.one * live[i].startSize);
                if (i == 0) b = one;
                else { b.Encapsulate(one.min); b.Encapsulate(one.max); }
            }
            return b;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;

        internal override Bounds WorldBounds()
        {
            ParticleSystem system = GetComponent<ParticleSystem>();
            return system != null ? system.ParticleBounds() : new Bounds(transform.position, Vector3.zero);
        }
    }
}
