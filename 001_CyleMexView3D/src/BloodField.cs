/*
 * Simulates blood, spark and dust particles on the CPU and hands them to a Unity particle system
 * only for drawing. Each particle lives in a set of parallel arrays indexed by slot, and slots 0
 * to count-1 are the live ones. Spray, Sparks and Puff turn a game event into a batch of Emit
 * calls. Step must then run once per update: it moves, lands and retires particles, then copies
 * the survivors into the particle system with SetParticles.
 */
using CyleMex.Model;
using CyleMex.Presentation;
using UnityEngine;

namespace CyleMex.View3D
{
    public sealed class BloodField : MonoBehaviour
    {
        /// <summary>
        /// Pull on the upward rate per tick. Spray also uses it as the horizontal slowdown.
        /// </summary>
        const float Gravity = 0.35f;
        /// <summary>
        /// Fixed world-unit offset added to every particle height, so particles resting at height 0
        /// still sit just above the ground.
        /// </summary>
        const float FloorLift = 0.002f;

        ParticleSystem system;
        ParticleSystem.Particle[] buffer;

        /// <summary>
        /// Board position, heading, speed, slowdown, ticks left, size, height above ground and
        /// upward rate for each slot. Every removal or overwrite has to move all of these arrays
        /// together.
        /// </summary>
        Vector2[] pos, dir;
        float[] speed, decay, life, size, height, rise;
        Color32[] color;
        float[] life0;
        int count, capacity;
        /// <summary>
        /// When set, a particle is retired as soon as its speed reaches 0. This includes particles
        /// emitted with speed 0, which go on their first Step.
        /// </summary>
        bool dieWhenStopped;
        bool fade;
        public Color Tint { get; set; } = Color.white;
        /// <summary>
        /// Set from the flat flag. It turns on the ground-slope lift in Step.
        /// </summary>
        bool lying;

        public static BloodField Create(Transform parent, string label, Texture2D texture, int capacity, int sortingOrder,
            bool dieWhenStopped, bool flat, bool fade = false)
        {
            var host = new GameObject(label);
            host.transform.SetParent(parent, false);
            var field = host.AddComponent<BloodField>();
            field.Init(texture, capacity, sortingOrder, dieWhenStopped, flat, fade);
            return field;
        }

        void Init(Texture2D texture, int cap, int sortingOrder, bool stopKills, bool flat, bool fades)
        {
            capacity = cap;
            dieWhenStopped = stopKills;
            fade = fades;
            lying = flat;

            // Every array is sized once to the capacity and never grows. Emit recycles slots when
            // it is full.
            life0 = new float[cap];
            buffer = new ParticleSystem.Particle[cap];
            pos = new Vector2[cap];
            dir = new Vector2[cap];
            speed = new float[cap];
            decay = new float[cap];
            life = new float[cap];
            size = new float[cap];
            height = new float[cap];
            rise = new float[cap];
            color = new Color32[cap];

            system = gameObject.AddComponent<ParticleSystem>();
            // Clears anything the new system holds. With emission and shape off as well, the only
            // particles shown are the ones Step passes to SetParticles.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            main.playOnAwake = false;
            main.maxParticles = cap;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Built-in particles get a lifetime of 1000, and Step rewrites them every call, so
            // Unity never ages them out. Retirement is handled only by life[].
            main.startLifetime = 1000f;

            var emission = system.emission;
            emission.enabled = false;
            var shape = system.shape;
            shape.enabled = false;

            var renderer = GetComponent<ParticleSystemRenderer>();
            // Flat fields lie horizontally on the ground; the others face the camera.
            renderer.renderMode = flat ? ParticleSystemRenderMode.HorizontalBillboard : ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = texture != null ? (Texture)texture : Texture2D.whiteTexture
            };
            renderer.sortingOrder = sortingOrder;
            system.Play();
        }

        /// <summary>
        /// Only resets the live count. The particles disappear at the next Step, which hands over
        /// zero particles.
        /// </summary>
        public void Clear() { count = 0; }

        public void Emit(Vector2 position, float startHeight, float upward, Vector2 direction, float initialSpeed,
            float deceleration, float lifetimeTicks, float particleSize, Color32 c)
        {
            int index;
            // Below capacity the particle takes the next free slot. When full, it overwrites a
            // random live particle rather than being dropped.
            if (count < capacity)
            {
                index = count;
                count++;
            }
            else
            {
                index = Random.Range(0, capacity);
            }

            pos[index] = position;
            height[index] = startHeight;
            rise[index] = upward;
            dir[index] = direction;
            speed[index] = initialSpeed;
            decay[index] = deceleration;
            life[index] = lifetimeTicks;
            // Kept at 1 or more so the fade division in Step never divides by zero. For example, a
            // lifetime of 0 gives life0 = 1.
            life0[index] = Mathf.Max(1f, lifetimeTicks);
            size[index] = particleSize;
            color[index] = c;
        }

        public void Step(float ticks)
        {
            for (int i = 0; i < count; i++)
            {
                // Position only moves while there is speed left, and speed is clamped at 0 instead
                // of going negative.
                if (speed[i] > 0f)
                {
                    pos[i] += dir[i] * speed[i] * ticks;
                    speed[i] = Mathf.Max(0f, speed[i] - decay[i] * ticks);
                }
                // Runs while the particle is airborne or still climbing. Once it has landed with
                // no rise left, it stays on the ground.
                if (height[i] > 0f || rise[i] > 0f)
                {
                    height[i] += rise[i] * ticks;
                    rise[i] -= Gravity * ticks;
                    // Landing snaps height and rise to 0, so the particle settles instead of
                    // sinking below the ground.
                    if (height[i] <= 0f)
                    {
                        height[i] = 0f;
                        rise[i] = 0f;
                    }
                }

                life[i] -= ticks;
                // Swap-remove: the last live slot is copied into i and count shrinks. The
                // decrement of i makes the loop re-check the particle just moved in. The draw
                // order of particles changes as a result.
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
                    height[i] = height[count];
                    rise[i] = rise[count];
                    life0[i] = life0[count];
                    i--;
                }
            }

            Color tint = Tint;
            Terrain ground = lying ? Space3D.Ground : null;
            for (int i = 0; i < count; i++)
            {
                Color c = color[i] * tint;
                // Alpha drops linearly with remaining life. For example, life 500 of life0 2000
                // gives 0.25 of the tinted alpha.
                if (fade) c.a *= Mathf.Clamp01(life[i] / life0[i]);
                float lift = 0f;
                // Only flat fields, and only landed particles, are raised by ground steepness
                // times half their size. This keeps them from sinking into slopes.
                if (ground != null && height[i] <= 0f) lift = ground.Steepness(pos[i]) * size[i] * 0.5f;
                // Sizes and heights are divided by 100 to get world units. For example, height 50
                // with no lift gives 0.5 + 0.002.
                buffer[i] = new ParticleSystem.Particle
                {
                    position = Space3D.ToWorld(pos[i], (height[i] + lift) * 0.01f + FloorLift),
                    startSize = size[i] * 0.01f,
                    startColor = c,
                    remainingLifetime = 1000f,
                    startLifetime = 1000f
                };
            }
            // The buffer is rebuilt from slot 0 each call, so the first count entries always match
            // the live slots.
            system.SetParticles(buffer, count);
        }

        // ---------------------------------------------------------------- sprays

        public void Spray(Vector2 position, Vector2 direction, float power, float sizeMultiplier, Team team, float bodyHeight)
        {
            // Power is capped at 200. At the cap, forceSpeed ≈ 3.64, bloodSpeed = 6.25 and the
            // count is 50 + 40 = 90 particles.
            power = Mathf.Min(power, 200f);
            float angle = SimMath.Angle(direction == Vector2.zero ? Vector2.down : direction);
            float forceSpeed = power / 55f;
            float bloodSpeed = (power / 80f) * (power / 80f);
            int particles = 50 + (int)(power / 5f);

            Color32 cOld = TeamColors.Blood(team);
            // All spray drops share the team's blood colour at alpha 64.
            cOld.a = 64;

            // The spawn point is offset 20 along the direction as given. A longer vector pushes it
            // further.
            Vector2 spawn = position + direction * 20f;
            for (int i = 0; i < particles; i++)
            {
                // The integer Range excludes its upper bound, so the offset runs from -1.57 to
                // 1.56 around the heading.
                float ang = angle + Random.Range(-157, 157) / 100f;
                // Ranges from 0.5 to 1.4 plus forceSpeed. It scales the drop size, so harder hits
                // leave larger drops.
                float tick = Random.Range(5, 15) / 10f + forceSpeed;
                float s = Random.Range(0, 90) / 10f + bloodSpeed + sizeMultiplier * 0.25f;
                Emit(spawn, bodyHeight * Random.Range(0.6f, 1.1f), Random.Range(0f, 3.5f), SimMath.Direction(ang),
                     s, Gravity, 2000f, 5.5f * tick * sizeMultiplier / 1.3f, cOld);
            }
        }

        // -------------------------------------------------------------- sparks

        public void Sparks(Vector2 position, Vector2 direction, float strength, bool melee, float bodyHeight)
        {
            strength = Mathf.Clamp01(strength);
            Vector2 normal = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector2.down;
            float angle = SimMath.Angle(normal);
            float scale = 0.7f + 0.6f * strength;

            // one bright flash at the contact point
            Emit(position, bodyHeight, 0f, normal, 0f, 0f, melee ? 6f : 5f, (melee ? 30f : 20f) * scale,
                new Color32(255, 255, 240, 235));

            // Melee gives 10 to 18 sparks and otherwise 6 to 11, rising with the clamped strength.
            // This local hides the field of the same name.
            int count = melee ? 10 + Mathf.RoundToInt(8f * strength) : 6 + Mathf.RoundToInt(5f * strength);
            float spread = melee ? 1.1f : 0.6f;
            for (int i = 0; i < count; i++)
            {
                float speed = Random.Range(5f, 11f) * scale;
                float lifetime = Random.Range(10f, melee ? 18f : 14f);
                Color32 c = Color.Lerp(new Color(1f, 1f, 0.9f), new Color(1f, 0.84f, 0.3f), Random.value);
                // The slowdown is speed·0.6/lifetime, so a spark loses 60% of its speed over its
                // life and is still moving when it expires. For example, speed 8 over 10 ticks
                // ends at 3.2.
                Emit(position, bodyHeight * Random.Range(0.85f, 1.1f), Random.Range(1f, 4f),
                    SimMath.Direction(angle + Random.Range(-spread, spread)), speed, speed * 0.6f / lifetime,
                    lifetime, Random.Range(5f, 8f) * scale, c);
            }
        }

        // -------------------------------------------------------- melee dust

        public void Puff(Vector2 position, Vector2 direction, float forceSpeed)
        {
            float angle = SimMath.Angle(direction);
            Color32 c = new Color(0.886f, 0.886f, 0.886f, 0.5f);
            // Emits two ground-level puffs, 1.4 to either side of the heading, each sized and sped
            // in proportion to forceSpeed.
            foreach (float offset in new[] { -1.4f, 1.4f })
            {
                Emit(position, 0f, 0f, SimMath.Direction(angle + offset), forceSpeed * 0.1f, 0.15f,
                     600f, 4f * forceSpeed * 0.25f, c);
            }
        }
    }
}
