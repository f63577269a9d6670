using UnityEngine;

namespace CyleMex.View2D
{
    /// <summary>
    /// A particle emitter simulated by hand on the sim clock.
    /// </summary>
    /// <remarks>
    /// Particles are positioned in simulation pixels and handed over as world-space
    /// coordinates every frame; the <c>ParticleSystem</c> only renders them.
    /// </remarks>
    public sealed class ParticleField : MonoBehaviour
    {
        ParticleSystem system;
        ParticleSystem.Particle[] buffer;
        Vector2[] pos, dir;
        float[] speed, decay, life, size;
        Color32[] color;
        int count, capacity;
        bool dieWhenStopped;

        public static ParticleField Create(Transform parent, string label, Texture2D texture, int capacity, float layer, bool dieWhenStopped)
        {
            var go = new GameObject(label);
            go.transform.SetParent(parent, false);
            var f = go.AddComponent<ParticleField>();
            f.Init(texture, capacity, layer, dieWhenStopped);
            return f;
        }

        void Init(Texture2D texture, int cap, float layer, bool stopKills)
        {
            capacity = cap;
            dieWhenStopped = stopKills;
            buffer = new ParticleSystem.Particle[cap];
            pos = new Vector2[cap];
            dir = new Vector2[cap];
            speed = new float[cap];
            decay = new float[cap];
            life = new float[cap];
            size = new float[cap];
            color = new Color32[cap];

            system = gameObject.AddComponent<ParticleSystem>();
            // Particles are written by hand every frame; the system is only a renderer.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = false;
            main.maxParticles = cap;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // A long lifetime keeps the system from expiring particles that this class still
            // tracks.
            main.startLifetime = 1000f;
            var emission = system.emission;
            emission.enabled = false;
            var shape = system.shape;
            shape.enabled = false;

            var r = GetComponent<ParticleSystemRenderer>();
            var mat = new Material(Shader.Find("Sprites/Default"));
            // A missing texture falls back to plain white, so particles draw as tinted squares
            // instead of failing.
            mat.mainTexture = texture ?? Texture2D.whiteTexture;
            r.sharedMaterial = mat;
            r.sortingOrder = SimSpace.SortingOrder(layer, 0);
            system.Play();
        }

        /// <summary>Drop every particle at once.</summary>
        public void Clear()
        {
            count = 0;
        }

        /// <summary>
        /// Spawn one particle: <paramref name="position"/> is simulation space, the
        /// particle then flies at <paramref name="initialSpeed"/> (sim pixels per tick) in
        /// <paramref name="direction"/>, losing <paramref name="deceleration"/> each tick,
        /// dying after <paramref name="lifetimeTicks"/> (or the moment it stops, when this
        /// emitter has <c>dieWhenStopped</c>). When the field is full, a random particle
        /// is replaced.
        /// </summary>
        public void Emit(Vector2 position, Vector2 direction, float initialSpeed, float deceleration, float lifetimeTicks, float particleSize, Color c)
        {
            int i;
            // Until the field is full, slots fill in order; after that a random live particle is
            // overwritten, so the count never exceeds capacity.
            if (count < capacity) i = count++;
            else i = Random.Range(0, capacity);
            pos[i] = position;
            dir[i] = direction;
            speed[i] = initialSpeed;
            decay[i] = deceleration;
            life[i] = lifetimeTicks;
            size[i] = particleSize;
            color[i] = c;
        }

        /// <summary>Tint applied to every particle each frame.</summary>
        public Color Tint { get; set; } = Color.white;

        public void Step(float ticks)
        {
            // Swap-remove dead particles in one pass.
            for (int i = 0; i < count; i++)
            {
                // A stopped particle never moves again, and its speed is floored at zero so
                // deceleration cannot reverse it.
                if (speed[i] > 0f)
                {
                    pos[i] += dir[i] * speed[i] * ticks;
                    speed[i] = Mathf.Max(0f, speed[i] - decay[i] * ticks);
                }
                life[i] -= ticks;
                // The last live particle is moved into the freed slot and i is stepped back, so
                // that moved particle is processed in this same pass.
                if (life[i] <= 0f || (dieWhenStopped && speed[i] <= 0f))
                {
                    count--;
                    pos[i] = pos[count];
                    dir[i] = dir[count];
                    speed[i] = speed[count];
                    decay[i] = decay[count];
                    life[i] = life[count];
                    size[i] = size[count];
                    color[i] = color[count];
                    i--;
                }
            }

            Color tint = Tint;
            for (int i = 0; i < count; i++)
            {
                var p = new ParticleSystem.Particle();
                p.position = SimSpace.ToWorld(pos[i]);
                // Lifetime is tracked here, so the system's own never runs out.
                p.remainingLifetime = 1000f;
                p.startLifetime = 1000f;
                p.startSize = size[i];
                // Colours are multiplied channel by channel, so a white tint leaves them unchanged
                // and a zero alpha tint hides every particle.
                p.startColor = (Color32)((Color)color[i] * tint);
                buffer[i] = p;
            }
            // Only the first count entries are handed over; stale entries past count are ignored.
            system.SetParticles(buffer, count);
        }
    }
}
