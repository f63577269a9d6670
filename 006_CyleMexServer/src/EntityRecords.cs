using CyleMex.Model;
using CyleMex.Net;
using UnityEngine;

namespace CyleMex.Server
{
    /// <summary>Live entities to the records that replicate them.</summary>
    public static class EntityRecords
    {
        /// <summary>The view hint whose presence means an entity's shape is always sent.</summary>
        private const string ShapeSpriteHint = "shapeSprite";

        /// <summary>Everything one record needs. False when the entity's definition is not in the
        /// content index.</summary>
        public static bool TryFull(Entity e, ContentIndex index, out EntityRecord r)
        {
            // A false return leaves the record at its default, so callers must not send it.
            r = default;

            // Anything that is not a fighter is looked up among actor definitions; fighters among
            // classes. The index found is the record's Def, so both tables must list definitions
            // in the order clients hold them.
            bool isActor = !e.IsFighter;
            int def = (isActor ? index.Actors : index.Classes).IndexOf(e.Definition.Id);

            if (def < 0)
            {
                return false;
            }

            FrameGrid grid = index.FramesOf(isActor, def);

            r.Id = e.Id;
            r.IsActor = isActor;
            r.Def = def;
            r.X = e.Position.x;
            r.Y = e.Position.y;
            r.Rotation = e.Rotation;
            // Team is squeezed into 0..6 whatever the enum holds, so an out-of-range team arrives
            // as the nearest end rather than an unknown value.
            r.Team = Mathf.Clamp((int)e.Team, 0, 6);
            // Frame cells are clamped to the grid of this definition; a 4×2 grid turns column 7
            // into 3 and row -1 into 0.
            r.FrameCol = Mathf.Clamp(e.FrameCol, 0, grid.Columns - 1);
            r.FrameRow = Mathf.Clamp(e.FrameRow, 0, grid.Rows - 1);
            r.FinalSize = e.FinalSizeMultiplier;
            r.Visible = e.IsVisible;
            r.Invulnerable = e.IsInvulnerable;
            // Only actors can be level objects; a fighter always sends false.
            r.LevelObject = e is Actor actor && actor.IsLevelObject;

            // Look, overlays and shape are filled before fighter fields, and none of them reads
            // what another set.
            SetLook(e, ref r);
            r.Overlays = OverlaysOf(e, index);
            SetShape(e, ref r);

            if (e is Fighter fighter)
            {
                SetFighter(fighter, ref r);
            }

            return true;
        }

        /// <summary>The pose block for <paramref name="e"/>: position, rotation and frame cell.</summary>
        public static PoseRecord Pose(Entity e, FrameGrid grid)
        {
            // Uses the same clamps as TryFull, so a pose update never names a cell the full record
            // could not.
            return new PoseRecord
            {
                Id = e.Id,
                X = e.Position.x,
                Y = e.Position.y,
                Rotation = e.Rotation,
                FrameCol = Mathf.Clamp(e.FrameCol, 0, grid.Columns - 1),
                FrameRow = Mathf.Clamp(e.FrameRow, 0, grid.Rows - 1)
            };
        }

        /// <summary>The frame grid a record's <c>Def</c> index picks out — found the same way
        /// <see cref="TryFull"/> found it. A 1×1 grid when the definition is not in the content.</summary>
        public static bool TryGridOf(Entity e, ContentIndex index, out FrameGrid grid)
        {
            bool isActor = !e.IsFighter;
            int def = (isActor ? index.Actors : index.Classes).IndexOf(e.Definition.Id);
            // The 1×1 fallback makes every clamp yield cell 0,0.
            grid = def >= 0 ? index.FramesOf(isActor, def) : new FrameGrid(1, 1);
            return def >= 0;
        }

        /// <summary>The frame grid of <paramref name="e"/>, or a 1×1 grid when its definition is not
        /// in the content.</summary>
        public static FrameGrid GridOf(Entity e, ContentIndex index)
        {
            TryGridOf(e, index, out FrameGrid grid);
            return grid;
        }

        /// <summary>
        /// The HasMax flags are set only when the live maximum differs from the definition's, so a
        /// receiver can fall back to the definition value otherwise. Negative values are sent as
        /// zero.
        /// </summary>
        public static WatchedBlock Watched(Fighter f)
        {
            return new WatchedBlock
            {
                WatchedId = f.Id,
                Energy = Mathf.Max(0f, f.Energy),
                Charge = Mathf.Max(0f, f.Charge),
                HasMaxEnergy = f.MaxEnergy != f.Def.MaxEnergy,
                MaxEnergy = Mathf.Max(0f, f.MaxEnergy),
                HasMaxCharge = f.MaxCharge != f.Def.MaxCharge,
                MaxCharge = Mathf.Max(0f, f.MaxCharge),
                RespawnTimer = Mathf.Max(0, f.RespawnTimer),
                Flash = f.Flash,
                Flags = PrivateFlagsOf(f)
            };
        }

        public static PrivateFlags PrivateFlagsOf(Fighter f)
        {
            PrivateFlags flags = 0;
            // Flags are read by exact string; a view flag spelled any other way sets nothing.
            System.Collections.Generic.HashSet<string> flagsThisTick = f.TickViewFlags;

            if (flagsThisTick.Contains("blind")) flags |= PrivateFlags.Blind;
            if (flagsThisTick.Contains("blind_cursor")) flags |= PrivateFlags.BlindCursor;
            if (flagsThisTick.Contains("drunk_camera")) flags |= PrivateFlags.DrunkCamera;
            if (flagsThisTick.Contains("dumb_spin_cw")) flags |= PrivateFlags.DumbSpinClockwise;
            if (flagsThisTick.Contains("dumb_spin_ccw")) flags |= PrivateFlags.DumbSpinCounter;
            if (flagsThisTick.Contains("hold_camera")) flags |= PrivateFlags.SmartCamera;
            if (f.CanRotate) flags |= PrivateFlags.CanRotate;
            if (f.IsControlled) flags |= PrivateFlags.Controlled;

            return flags;
        }

        private static void SetLook(Entity e, ref EntityRecord r)
        {
            LookMask look = 0;

            // Each mask bit marks a field that differs from its neutral value: spin 0, scale 1,
            // alpha 1, red tint 0, white tint, no label. The values are still all copied; the mask
            // says which matter.
            if (e.SpriteSpin != 0f) look |= LookMask.Spin;
            if (e.VisualScale != 1f) look |= LookMask.VisualScale;
            if (e.VisualAlpha != 1f) look |= LookMask.VisualAlpha;
            if (e.TintRed != 0f) look |= LookMask.TintRed;
            if (!IsWhite(e.Tint)) look |= LookMask.Tint;
            if (!string.IsNullOrEmpty(e.TickLabel)) look |= LookMask.Label;

            r.Look = look;

            r.Spin = e.SpriteSpin;
            r.VisualScale = e.VisualScale;
            r.VisualAlpha = e.VisualAlpha;
            r.TintRed = e.TintRed;
            r.TintR = e.Tint.r;
            r.TintG = e.Tint.g;
            r.TintB = e.Tint.b;
            r.TintA = e.Tint.a;

            // The label colour is sent as three bytes without alpha.
            r.Label = e.TickLabel;
            r.LabelR = ColorByte(e.TickLabelColor.r);
            r.LabelG = ColorByte(e.TickLabelColor.g);
            r.LabelB = ColorByte(e.TickLabelColor.b);
        }

        /// <summary>
        /// Exact float comparison: a tint of 0.9999 counts as not white and sets the Tint bit.
        /// </summary>
        private static bool IsWhite(Color c) => c.r == 1f && c.g == 1f && c.b == 1f && c.a == 1f;

        public static byte ColorByte(float channel)
        {
            // Scales 0..1 to 0..255 and rounds; 0.5 gives 128, and values outside 0..1 or large
            // overflows clamp to 0 or 255.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(channel * 255f), 0, 255);
        }

        /// <summary>
        /// The content indices of the statuses this entity carries that the client shows: those with an
        /// overlay, replicated ones and those with a cast bar, at most 8. Null when there are none.
        /// </summary>
        private static int[] OverlaysOf(Entity e, ContentIndex index)
        {
            System.Collections.Generic.List<int> owned = null;

            foreach (StatusInstance unit in e.Statuses)
            {
                // Expired statuses still on the entity are skipped.
                if (unit.Expired) continue;
                if (unit.Def.Overlay == null && !unit.Def.Replicated && !unit.Def.HasCastBar) continue;

                int at = index.Statuses.IndexOf(unit.Def.Id);
                // A status missing from the content is dropped silently rather than failing the
                // record.
                if (at < 0) continue;

                // The list is made only when something qualifies, which is what makes the result
                // null rather than empty.
                owned ??= new System.Collections.Generic.List<int>(2);
                // Duplicate statuses of one definition are sent once; past eight, later ones are
                // dropped in iteration order.
                if (!owned.Contains(at) && owned.Count < 8) owned.Add(at);
            }

            return owned?.ToArray();
        }

        /// <summary>
        /// The entity's own shape, flagged as present when it differs from its definition's or the
        /// definition asks for a shape sprite.
        /// </summary>
        private static void SetShape(Entity e, ref EntityRecord r)
        {
            EntityDef def = e.Definition;

            // Only the hint's presence matters; its value is not read.
            bool overridden = def.ViewHints != null && def.ViewHints.ContainsKey(ShapeSpriteHint);

            // Any difference in size, shape kind or hit box scale, or the hint, sends the shape;
            // the fields below are filled even when it is false.
            r.HasShape = overridden || e.BaseSize != def.BaseSize || e.Shape != def.Shape || e.HitBoxResize != 1f;
            r.ShapeCircle = e.Shape == ShapeKind.Circle;
            r.BaseW = e.BaseSize.x;
            r.BaseL = e.BaseSize.y;
            r.HitBoxResize = e.HitBoxResize;
        }

        private static void SetFighter(Fighter f, ref EntityRecord r)
        {
            r.PlayerId = f.PlayerId;
            r.Health = Mathf.Max(0f, f.Health);
            r.Ghost = f.IsGhost;
            r.ShowName = f.ShowName;
            r.ShowLives = f.ShowLives;
            r.HasMaxHealth = f.MaxHealth != f.Def.MaxHealth;
            r.MaxHealth = Mathf.Max(0f, f.MaxHealth);
            // Lives clamp to 0..255 so they fit a byte.
            r.Lives = Mathf.Clamp(f.Lives, 0, 255);
        }
    }
}
