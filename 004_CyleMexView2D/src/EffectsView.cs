/*
 * Turns simulation events into short-lived visuals: blood and smoke go to two particle fields, hit
 * sparks are pooled sprite streaks, and floating effects (text, sprite sheets, death bursts) are
 * kept in one list. Init has to run first, because it supplies the assets and content and creates
 * the particle fields and the spark sprite. Handle and the public spawners add work. Step then
 * advances everything by the frame's clock ticks and destroys floating effects whose lifetime has
 * ended. A death burst draws nothing itself: after two ticks it fires blood and sparks once
 * through the same SprayBlood and Sparks paths, then waits out its lifetime.
 */
using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CyleMex.View2D
{
    /// <summary>
    /// Presentation of things that happened: bursts of blood, smoke issuing from
    /// a fired shot, sparks, floating combat numbers. Floating effects (json "effects" catalog)
    /// are destroyed when their lifetime ends; persistent ones (Lifetime &lt; 0)
    /// stay until ClearPersistent.
    /// </summary>
    public sealed class EffectsView : MonoBehaviour
    {
        /// <summary>
        /// Replaces the database that Spawn looks effect ids up in, without re-running Init.
        /// </summary>
        public ContentDatabase Content { set => content = value; }

        /// <summary>
        /// Live floating effects; every loop that removes from it walks backwards so RemoveAt does
        /// not skip entries.
        /// </summary>
        private readonly List<FloatingEffect> active = new();
        /// <summary>
        /// Effect ids already reported as missing, so each unknown id logs one warning instead of
        /// one per event.
        /// </summary>
        private readonly HashSet<string> unknown = new();
        private readonly List<Spark> sparks = new();
        /// <summary>
        /// Deactivated spark renderers kept for reuse, so repeated hits do not keep creating
        /// GameObjects.
        /// </summary>
        private readonly Stack<SpriteRenderer> sparkPool = new();
        private AssetService assets;
        private ContentDatabase content;
        private ISoundPlayer sounds;
        private ParticleField blood;
        private ParticleField smoke;
        private Sprite sparkSprite;

        /// <summary>
        /// Besides giving sparks their sorting order, this value also scales the blood size term
        /// and the smoke emission term.
        /// </summary>
        private const float SparkLayer = 0.25f;
        /// <summary>
        /// Cap on live sparks; once reached, AddSpark evicts the oldest one before adding another.
        /// </summary>
        private const int MaxSparks = 600;
        private static readonly Color SparkHot = new(1f, 1f, 0.9f, 1f);
        private static readonly Color SparkCool = new(1f, 0.84f, 0.3f, 1f);
        private static readonly Color StarColor = new(1f, 1f, 0.94f, 0.95f);

        public void Init(AssetService assets, ContentDatabase content, ISoundPlayer sounds)
        {
            this.assets = assets;
            this.content = content;
            this.sounds = sounds;

            // Blood and smoke share one texture and differ in the numbers passed to
            // ParticleField.Create and in the final flag.
            blood = ParticleField.Create(transform, "Blood", assets.Texture("DEBUG/white"), 6000, 0.8f, false);
            smoke = ParticleField.Create(transform, "Smoke", assets.Texture("DEBUG/white"), 1500, 0.8f, true);

            // one shared sprite, recolored and scaled per spark
            sparkSprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4),
                new Vector2(0.5f, 0.5f), 4f);
        }

        /// <summary>New match: drops blood, smoke, every floating effect and spark.</summary>
        public void ClearAll()
        {
            blood.Clear();
            smoke.Clear();
            // Floating effects are destroyed outright, while sparks below go back to the pool and
            // stay reusable.
            foreach (var fx in active) Destroy(fx.Root);
            active.Clear();
            for (int i = sparks.Count - 1; i >= 0; i--) ReleaseSpark(i);
        }

        /// <summary>Drops the persistent effects, keeps blood.</summary>
        public void ClearPersistent()
        {
            // Only entries with negative Lifetime are persistent; timed ones are left to expire in
            // Step.
            for (int i = active.Count - 1; i >= 0; i--)
            {
                if (active[i].Lifetime < 0)
                {
                    Destroy(active[i].Root);
                    active.RemoveAt(i);
                }
            }
        }

        public void Handle(SimEvent e)
        {
            // In every case, A and B carry event-specific numbers: for Effect and Hit they are
            // rotation and scale. Types not listed are ignored.
            switch (e.Type)
            {
                case SimEventType.Blood:
                    SprayBlood(e.Position, e.Direction, e.A, e.B, e.Team);
                    break;
                case SimEventType.Smoke:
                    Smoke(e.Position, e.Direction, e.A);
                    break;
                case SimEventType.CombatNumber:
                    CombatNumber(e);
                    break;
                case SimEventType.Effect:
                    Spawn(e.Id, e.Position, e.A, e.B, e.Team);
                    break;
                case SimEventType.Hit:
                    Spawn(e.Id, e.Position, e.A, e.B, e.Team);
                    break;
            }
        }

        /// <summary>
        /// Example with power 160 and sizeMultiplier 1: m1 = 2.91, m2 = 4, particles = 82, each
        /// with speed 3.41 to 4.31 and size 4.25 to 13.15. Power above 200 is clamped, so particles
        /// never exceed 90.
        /// </summary>
        public void SprayBlood(Vector2 position, Vector2 direction, float power, float sizeMultiplier, Team team)
        {
            power = Mathf.Min(power, 200f);
            // A zero direction falls back to down for the spray angle. The emission point below
            // still uses the raw direction, so with zero it sits exactly at position.
            float angle = SimMath.Angle(direction == Vector2.zero ? Vector2.down : direction);
            float m1 = power / 55f;
            float m2 = power / 80f * (power / 80f);
            int particles = 50 + (int)(power / 5f);
            Color32 color = TeamColors.Blood(team);
            color.a = 64;
            var at = position + direction * 20f;
            for (int i = 0; i < particles; i++)
            {
                // Integer Range excludes its maximum, so the offset is -1.57 to 1.56 radians,
                // about a half circle around the direction.
                float angle2 = angle + UnityEngine.Random.Range(-157, 157) / 100f;
                float speed = UnityEngine.Random.Range(5, 15) / 10f + m1;
                float size = UnityEngine.Random.Range(0, 90) / 10f + m2 + sizeMultiplier * SparkLayer;
                blood.Emit(at, SimMath.Direction(angle2), size, 0.35f, 2000f, 5.5f * speed * sizeMultiplier / 1.3f, color);
            }
        }

        /// <summary>
        /// Returns without effect before Init or for non-finite coordinates. Example, melee with
        /// strength 1: punch 1.3, star length 44.2, 16 streaks. Ranged with strength 0: punch 0.7,
        /// star length 16.8, 5 streaks.
        /// </summary>
        public void Sparks(Vector2 at, Vector2 direction, float strength, bool melee)
        {
            if (sparkSprite == null || !SimLimits.IsFinite(at.x) || !SimLimits.IsFinite(at.y)) return;
            strength = Mathf.Clamp01(strength);
            var toward = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector2.down;
            float angle = SimMath.Angle(toward);
            float punch = 0.7f + 0.6f * strength;
            // the star itself: along the hit's travel, and across it
            float lengthBase = (melee ? 34f : 24f) * punch;
            // The two star streaks have zero speed and drag, so they only shrink and fade in place
            // over 5 or 6 ticks.
            AddSpark(at, toward, 0f, 0f, melee ? 6f : 5f, lengthBase, melee ? 7f : 5f, StarColor);
            AddSpark(at, SimMath.Direction(angle + Mathf.PI / 2f), 0f, 0f, melee ? 6f : 5f, lengthBase * 0.7f, melee ? 6f : 4f, StarColor);
            int count = melee ? 8 + Mathf.RoundToInt(8f * strength) : 5 + Mathf.RoundToInt(5f * strength);
            float spread = melee ? 1.1f : 0.6f;
            for (int i = 0; i < count; i++)
            {
                // Passing drag as speed*0.8/lifetime makes each streak lose 80% of its starting
                // speed by the time it expires, so it never stops early.
                float speed = UnityEngine.Random.Range(6f, 13f) * punch * (melee ? 1.1f : 1f);
                float lifetime = UnityEngine.Random.Range(7f, melee ? 14f : 11f);
                float length = UnityEngine.Random.Range(10f, melee ? 24f : 17f) * punch;
                AddSpark(at, SimMath.Direction(angle + UnityEngine.Random.Range(-spread, spread)),
                    speed, speed * 0.8f / lifetime, lifetime, length, melee ? 3f : 2.5f,
                    Color.Lerp(SparkHot, SparkCool, UnityEngine.Random.value));
            }
        }

        /// <summary>
        /// Sparks are appended, so index 0 is always the oldest when the cap forces an eviction.
        /// </summary>
        private void AddSpark(Vector2 at, Vector2 direction, float speed, float drag,
            float lifetime, float length, float width, Color color)
        {
            if (sparks.Count >= MaxSparks) ReleaseSpark(0);  // an intense hit may not flood
            SpriteRenderer pick;
            if (sparkPool.Count > 0)
            {
                pick = sparkPool.Pop();
                pick.gameObject.SetActive(true);
            }
            else
            {
                var root = new GameObject("Spark");
                root.transform.SetParent(transform, false);
                pick = root.AddComponent<SpriteRenderer>();
                pick.sprite = sparkSprite;
                // Sprite and sorting order are set only on creation, because pooled renderers keep
                // them across reuse.
                pick.sortingOrder = SimSpace.SortingOrder(SparkLayer);
            }
            var spark = new Spark
            {
                Renderer = pick,
                Position = at,
                Direction = direction,
                Speed = speed,
                Drag = drag,
                Lifetime = Mathf.Max(1f, lifetime),
                Length = length,
                Width = width,
                Color = color
            };
            sparks.Add(spark);
            // Placed at once, so a spark shows correctly before its first StepSparks.
            PlaceSpark(spark);
        }

        private void StepSparks(float ticks)
        {
            for (int i = sparks.Count - 1; i >= 0; i--)
            {
                var spark = sparks[i];
                spark.Age += ticks;
                // Expiry is checked before moving, so a spark is never drawn at its final age.
                if (spark.Age >= spark.Lifetime)
                {
                    ReleaseSpark(i);
                    continue;
                }
                if (spark.Speed > 0f)
                {
                    spark.Position += spark.Direction * spark.Speed * ticks;
                    spark.Speed = Mathf.Max(0f, spark.Speed - spark.Drag * ticks);
                }
                PlaceSpark(spark);
            }
        }

        private static void PlaceSpark(Spark s)
        {
            // life runs from 1 at birth to 0 at expiry. Example: Age 5 of 10 gives life 0.5,
            // length at 67.5%, width at 75% and alpha halved.
            float life = 1f - Mathf.Clamp01(s.Age / s.Lifetime);
            var tr = s.Renderer.transform;
            tr.position = SimSpace.ToWorld(s.Position, 0f);
            // The angle is negated when turned into a Unity rotation, so the streak points along
            // the simulation-space direction.
            tr.localRotation = Quaternion.Euler(0, 0,
                -SimMath.Angle(s.Direction) * Mathf.Rad2Deg);
            tr.localScale = new Vector3(s.Length * (0.35f + 0.65f * life), s.Width * (0.5f + 0.5f * life), 1f);
            var c = s.Color;
            c.a *= life;
            s.Renderer.color = c;
        }

        private void ReleaseSpark(int index)
        {
            var renderer = sparks[index].Renderer;
            sparks.RemoveAt(index);
            // A renderer that reads as null (for example one already destroyed) is dropped rather
            // than pooled.
            if (renderer == null) return;
            renderer.gameObject.SetActive(false);
            sparkPool.Push(renderer);
        }

        private void Smoke(Vector2 position, Vector2 direction, float forceSpeed)
        {
            float angle = SimMath.Angle(direction);
            var color = new Color(0.886f, 0.886f, 0.886f, 0.5f);
            // Two puffs leave at plus and minus 1.4 radians from the direction, one to each side
            // of it.
            foreach (float offset in new[] { -1.4f, 1.4f })
                smoke.Emit(position, SimMath.Direction(angle + offset),
                    forceSpeed * 0.1f, 0.15f, 600f, 4f * forceSpeed * SparkLayer, color);
        }

        /// <summary>
        /// Any earlier number from the same nonzero entity is always removed. Its amount is added
        /// in only when CombatNumbers.Merges accepts the two positions, so 12 followed by 5 shows
        /// 17 when merged and 5 otherwise.
        /// </summary>
        private void CombatNumber(SimEvent e)
        {
            int amount = (int)e.A;
            for (int i = active.Count - 1; i >= 0; i--)
            {
                var fx = active[i];
                if (fx.IsCombatNumber && fx.SourceId == e.EntityId && e.EntityId != 0)
                {
                    if (CombatNumbers.Merges(fx.SpawnedAt, e.Position)) amount += fx.Amount;
                    Destroy(fx.Root);
                    active.RemoveAt(i);
                }
            }
            // horizontal is -40 to 39, so the direction is Vector2.down tilted at most about 27
            // degrees sideways. It starts at speed 10 and keeps 93.75% per tick.
            float horizontal = UnityEngine.Random.Range(0, 80) - 40;
            var number = FloatingEffect.Text(transform, assets.WorldFont, amount.ToString(),
                19f * CombatNumbers.Scale(amount), TeamColors.Label(e.Team), true);
            number.IsCombatNumber = true;
            number.SourceId = e.EntityId;
            number.Amount = amount;
            number.SpawnedAt = e.Position;
            number.Position = e.Position;
            number.Lifetime = 50;
            number.Speed = 10f;
            number.SpeedDecay = 0.9375f;
            number.Direction = -new Vector2(horizontal / 80f, 1f).normalized;
            // Must come after Position is set, because centering shifts Position by half the
            // rendered text width.
            number.CenterHorizontally();
            active.Add(number);
        }

        public void Spawn(string effectId, Vector2 position, float rotation, float scale, Team team)
        {
            // Null or empty ids are skipped silently, and unknown ids are skipped after one
            // warning.
            if (string.IsNullOrEmpty(effectId)) return;
            if (!content.Effects.TryGetValue(effectId, out var def))
            {
                if (unknown.Add(effectId)) Debug.LogWarning($"[Effects] Unknown effect '{effectId}'");
                return;
            }
            // A death burst gets no sprite or text; StepBurst later turns it into blood and
            // sparks.
            if (def.type == "deathBurst")
            {
                active.Add(FloatingEffect.Burst(transform, def, position, rotation,
                    scale <= 0f ? 1f : scale, team));
                return;
            }
            FloatingEffect fx;
            if (def.type == "text")
            {
                // A team color wins; otherwise a color array of three or four components is used,
                // with alpha defaulting to 1; anything else gives white.
                var color = def.teamColor
                    ? TeamColors.Point(team)
                    : def.color != null && def.color.Length >= 3
                        ? new Color(def.color[0], def.color[1], def.color[2],
                            def.color.Length > 3 ? def.color[3] : 1f)
                        : Color.white;
                fx = FloatingEffect.Text(transform, assets.WorldFont, def.text ?? "", def.fontSize, color, false);
            }
            else
            {
                // When the FromTeam flags are set, the team's numeric value picks the sheet column
                // or row.
                int column = def.frameColFromTeam ? (int)team : def.frameCol;
                int row = def.frameRowFromTeam ? (int)team : def.frameRow;
                var sprite = assets.Frame(def.texture, def.frameWidth, def.frameHeight, column, row);
                fx = FloatingEffect.SpriteFx(transform, sprite, def.layer);
                // Sheet is set only for sprite effects, and it is what lets FloatingEffect.Step
                // advance the animation frames.
                fx.Sheet = def;
                fx.SheetRow = row;
                fx.SheetCol = column;
            }
            fx.Def = def;
            fx.Position = position;
            fx.Rotation = rotation;
            // A non-positive event scale counts as 1, so the catalog scale is used unchanged.
            fx.Scale = def.scale * (scale <= 0f ? 1f : scale);
            fx.Alpha = def.alpha;
            fx.Lifetime = def.lifetime;
            fx.Speed = def.rise;
            fx.SpeedDecay = def.riseDecay;
            // Effects rise along Vector2.down unless the catalog ties their motion to their
            // rotation.
            fx.Direction = def.moveAlongRotation ? SimMath.Direction(rotation) : Vector2.down;
            fx.RiseUntil = def.riseUntil;
            active.Add(fx);
        }

        public void Step(ViewFrame frame)
        {
            float ticks = frame.ClockTicks;
            bool world = frame.GhostWorld;
            // In the ghost world, blood is tinted dark and smoke gets zero alpha; sparks are not
            // tinted.
            blood.Tint = world ? new Color(0.0f, 0.0f, 0.0f, 0.7f) : Color.white;
            smoke.Tint = world ? new Color(0.0f, 0.0f, 0.0f, 0f) : Color.white;
            blood.Step(ticks);
            smoke.Step(ticks);
            StepSparks(ticks);
            for (int i = active.Count - 1; i >= 0; i--)
            {
                var fx = active[i];
                // A burst fires before its own Step adds the tick, so it fires in the first frame
                // where Age has already reached 2.
                if (fx.IsBurst) StepBurst(fx, ticks);
                fx.Ghostly = frame.ShowsAsSilhouette(fx.Def);
                bool alive = fx.Step(ticks, assets);
                // Visibility is set after Step, and bursts stay hidden in every case;
                // frame.ShowsEffect filters the rest.
                fx.SetVisible(!fx.IsBurst && frame.ShowsEffect(fx.Def));
                if (!alive)
                {
                    Destroy(fx.Root);
                    active.RemoveAt(i);
                }
            }
        }

        private void StepBurst(FloatingEffect fx, float ticks)
        {
            // BurstFired makes the spray one-shot even though the burst stays in the list until
            // its lifetime ends.
            if (fx.BurstFired || fx.Age < 2f) return;
            fx.BurstFired = true;
            var direction = SimMath.Direction(fx.Rotation);
            var normal = SimMath.Direction(fx.Rotation + (float)System.Math.PI / 2);
            // Three full-strength sprays and three melee-strength spark stars go forward, backward
            // and to one side; the positive normal is not used.
            SprayBlood(fx.Position, direction, 160f, fx.Scale, fx.Team);
            SprayBlood(fx.Position, -direction, 160f, fx.Scale, fx.Team);
            SprayBlood(fx.Position, -normal, 160f, fx.Scale, fx.Team);
            Sparks(fx.Position, direction, 1f, true);
            Sparks(fx.Position, -direction, 1f, true);
            Sparks(fx.Position, -normal, 1f, true);
            // Each listed sound plays once with the burst; a missing sound player is tolerated.
            if (fx.Def?.sounds != null)
                foreach (var sound in fx.Def.sounds) sounds?.Play(sound);
        }
    }

    /// <summary>
    /// One streak of a hit's sparks: it travels, slows down and fades over its lifetime.
    /// </summary>
    internal sealed class Spark
    {
        public SpriteRenderer Renderer;
        public Vector2 Position;
        public Vector2 Direction;
        /// <summary>
        /// Distance along Direction per tick; Drag is subtracted from it each tick, down to zero.
        /// </summary>
        public float Speed;
        public float Drag;
        /// <summary>
        /// Counted in ticks, like Lifetime.
        /// </summary>
        public float Age;
        public float Lifetime;
        public float Length;
        public float Width;
        public Color Color;
    }

    /// <summary>
    /// One floating effect: a sprite, a text label, or neither for a death burst. Its Step moves,
    /// fades and animates it, and reports when it has ended.
    /// </summary>
    internal sealed class FloatingEffect
    {
        public GameObject Root;
        public SpriteRenderer Sprite;
        public TextMesh Label;
        public EffectJson Def;
        /// <summary>
        /// Non-null only for sprite effects; it is used to pick the next animation frame.
        /// </summary>
        public EffectJson Sheet;
        public float Scale = 1f;
        public float Alpha = 1f;
        public int SheetRow;
        public int SheetCol;
        public Vector2 Position;
        public Vector2 Direction;
        public float Rotation;
        public float Speed;
        public float SpeedDecay = 1f;
        /// <summary>
        /// Counted in ticks. A negative value keeps the effect alive until it is cleared, while
        /// zero ends it on its first Step.
        /// </summary>
        public int Lifetime;
        /// <summary>once no more than this life is left, the effect stops moving</summary>
        public int RiseUntil;
        public float Age;
        public Team Team;
        /// <summary>
        /// Entity that produced a combat number; EffectsView uses it with SpawnedAt and Amount to
        /// merge repeated numbers.
        /// </summary>
        public int SourceId;
        public bool IsCombatNumber;
        public int Amount;
        public Vector2 SpawnedAt;
        public bool IsBurst;
        /// <summary>
        /// The label's own color, kept so fading and the ghost look never overwrite it for good.
        /// </summary>
        private Color baseColor = Color.white;
        public bool BurstFired;

        /// <summary>when set, the effect is drawn blackened</summary>
        public bool Ghostly;

        private SpriteRenderer box;
        private float frameTimer;
        /// <summary>
        /// Shared by every caption box and created on first use.
        /// </summary>
        private static Sprite boxSprite;

        public static FloatingEffect SpriteFx(Transform parent, Sprite sprite, float layer)
        {
            var root = new GameObject("Effect");
            root.transform.SetParent(parent, false);
            var renderer = root.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.sortingOrder = SimSpace.SortingOrder(layer);
            return new FloatingEffect { Root = root, Sprite = renderer };
        }

        /// <summary>One line of bold text, optionally over a translucent black caption box.</summary>
        public static FloatingEffect Text(Transform parent, Font font, string text,
            float pixelHeight, Color color, bool withBox)
        {
            var root = new GameObject("Text");
            root.transform.SetParent(parent, false);
            var mesh = root.AddComponent<TextMesh>();
            mesh.font = font;
            mesh.fontSize = 64;
            mesh.fontStyle = FontStyle.Bold;
            // The mesh font size is fixed at 64, so characterSize carries the requested height;
            // for 19 pixels it is 2.97.
            mesh.characterSize = pixelHeight * 10f / 64f;
            mesh.anchor = TextAnchor.UpperLeft;
            mesh.text = text;
            var meshRenderer = root.GetComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = font.material;
            meshRenderer.sortingOrder = SimSpace.SortingOrder(0.1f);
            var entity = new FloatingEffect { Root = root, Label = mesh, baseColor = color };
            mesh.color = color;
            if (withBox)
            {
                var boxObject = new GameObject("Box");
                boxObject.transform.SetParent(root.transform, false);
                entity.box = boxObject.AddComponent<SpriteRenderer>();
                if (boxSprite == null)
                {
                    boxSprite = UnityEngine.Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4),
                        new Vector2(0, 1), 4f);  // pivot top-left, like a draw rectangle
                }
                entity.box.sprite = boxSprite;
                entity.box.color = new Color(0f, 0f, 0f, 0.35f);
                // One sorting step below the text, so the box draws behind it.
                entity.box.sortingOrder = meshRenderer.sortingOrder - 1;
            }
            return entity;
        }

        public static FloatingEffect Burst(Transform parent, EffectJson def, Vector2 position,
            float rotation, float scale, Team team)
        {
            var root = new GameObject("DeathBurst");
            root.transform.SetParent(parent, false);
            return new FloatingEffect
            {
                Root = root,
                Def = def,
                IsBurst = true,
                Position = position,
                Rotation = rotation,
                Scale = scale,
                Team = team,
                Lifetime = def.lifetime
            };
        }

        /// <summary>
        /// The root is moved first so the renderer bounds are current. Position then shifts left by
        /// half the width, centering the upper-left-anchored text on the spawn point; the root
        /// follows on the next Step.
        /// </summary>
        public void CenterHorizontally()
        {
            if (Label == null) return;
            Root.transform.position = SimSpace.ToWorld(Position);
            var rend = Label.GetComponent<MeshRenderer>();
            float w = rend.bounds.size.x;
            Position.x -= w / 2f;
        }

        public void SetVisible(bool visible)
        {
            // Toggles only on change, so SetActive is not called every frame.
            if (Root.activeSelf != visible) Root.SetActive(visible);
        }

        /// <summary>Steps and restyles; false means it ended and should be released.</summary>
        public bool Step(float ticks, AssetService assets)
        {
            Age += ticks;
            // riseUntil: moves only while more than that much life is left
            if ((RiseUntil <= 0 || Lifetime < 0 || Lifetime - Age > RiseUntil) && Speed != 0f)
            {
                Position += Direction * Speed * ticks;
                // Using Pow makes the decay consistent for fractional tick counts.
                Speed *= Mathf.Pow(SpeedDecay, ticks);
            }
            if (Def != null) Rotation += Def.spin * ticks;
            Root.transform.position = SimSpace.ToWorld(Position);

            float alpha = Alpha;
            // Fading needs a positive lifetime, so persistent effects never fade.
            if (Def != null && Def.fade && Lifetime > 0)
                alpha *= Mathf.Clamp01(1f - Age / Lifetime);

            if (Sprite != null)
            {
                if (Sheet != null && Sheet.frameMs > 0 && Sheet.columns > 1)
                {
                    // Ticks count as 16 units each against frameMs. The timer resets to zero
                    // instead of carrying the remainder, and the column wraps modulo columns.
                    frameTimer += ticks * 16f;
                    if (frameTimer > Sheet.frameMs)
                    {
                        frameTimer = 0f;
                        SheetCol = (SheetCol + 1) % Sheet.columns;
                        Sprite.sprite = assets.Frame(Sheet.texture, Sheet.frameWidth, Sheet.frameHeight, SheetCol, SheetRow);
                    }
                }
                // ghostScale replaces the normal scale only while ghostly and only when positive.
                float scale = Ghostly && Def.ghostScale > 0f ? Def.ghostScale : Scale;
                Root.transform.localScale = new Vector3(scale, scale, 1f);
                Root.transform.localRotation = Quaternion.Euler(0f, 0f,
                    SimSpace.SpriteAngle(Rotation, 0f));
                Sprite.color = Ghostly ? new Color(0f, 0f, 0f, 0.8f * alpha) : new Color(1f, 1f, 1f, alpha);
            }
            else if (Label != null)
            {
                Color c = Ghostly ? new Color(0f, 0f, 0f, 0.8f) : baseColor;
                c.a *= alpha;
                Label.color = c;
                // the box grows with the text
                if (box != null)
                {
                    var size = Label.GetComponent<MeshRenderer>().bounds.size;
                    // Two units wider than the text, with the same height.
                    box.transform.localScale = new Vector3(size.x + 2f,
                        size.y, 1f);
                }
            }
            // Negative lifetimes never end; otherwise the effect ends once Age reaches Lifetime.
            return Lifetime < 0 || Age < Lifetime;
        }
    }
}
