using System.Collections.Generic;
using M = CyleMex.Model;
using P = CyleMex.Scripting;

namespace CyleMex.Presentation
{
    /// <summary>
    /// The values a view is shown by this frame, in the sim's units: who is watched, where the camera
    /// goes, which cursors and screen effects draw, and what the fog hides. Settled once per frame by
    /// <see cref="Prepare"/>, so every view answers these questions the same way.
    /// </summary>
    public sealed class ViewFrame
    {
        public M.World World;
        public M.Match Match;

        /// <summary>How far along the frame's step the presented instant is. Every position this frame
        /// carries is presented through it, not read off the sim.</summary>
        public RenderInterpolation Interpolation;
        public M.Fighter Local;
        public M.Fighter Watched;

        /// <summary>Whether the watched fighter's own pointer is drawn.</summary>
        public bool ShowsWatchedCursor;

        /// <summary>The local pointer, in sim units.</summary>
        public UnityEngine.Vector2 Cursor;

        /// <summary>The aim stick, for a player on one — null without a stick or with no aim held.</summary>
        public UnityEngine.Vector2? StickAim;

        public M.Fighter CameraTarget;

        /// <summary>Where to look when CameraTarget has left the world.</summary>
        public UnityEngine.Vector2? CameraFallback;

        /// <summary>An entity the camera rests on while the match runs on — null in live play.</summary>
        public M.Fighter Showcase;

        /// <summary>Ticks simulated since the previous frame, scaled down while a match is playing on for the showcase.</summary>
        public float ClockTicks;

        /// <summary>Ticks the predictor is running ahead of the tick on screen. Zero when not predicting.</summary>
        public float FrameTicks;

        /// <summary>The debug overlays to draw.</summary>
        public DebugLayers Debug;

        /// <summary>Whether fog and sight are lifted, so everything is shown.</summary>
        public bool RevealsHidden;

        M.World castWorld;
        float castClock;

        public const float FogDarkness = 0.62f;

        /// <summary>How far from a mount's seat a rider may be found, in sim units.</summary>
        public const float RideReach = 200f;

        /// <summary>How strongly the camera shakes; 1 is normal.</summary>
        public float ShakeScale = 1f;

        public readonly CastTimes CastTimes = new CastTimes();

        /// <summary>Whether the watched fighter is a ghost.</summary>
        public bool GhostWorld { get; private set; }

        /// <summary>Where the watched fighter's own pointer is drawn, in sim units — null when it isn't.</summary>
        public UnityEngine.Vector2? WatchedCursor { get; private set; }

        /// <summary>Every cursor that draws this frame. Built by <see cref="Prepare"/>.</summary>
        public readonly List<CursorMark> Cursors = new List<CursorMark>();

        /// <summary>Where the blind marker is drawn, in sim units — null when the watched fighter isn't blinded.</summary>
        public UnityEngine.Vector2? BlindAt { get; private set; }

        /// <summary>Flash strength of the watched fighter.</summary>
        public float Whiteout { get; private set; }

        /// <summary>Where the flash is centred.</summary>
        public UnityEngine.Vector2 WhiteoutAt { get; private set; }

        /// <summary>What the camera would do this frame, settled by Prepare.</summary>
        public CameraIntent Camera { get; private set; }

        /// <summary>Whether the match is playing itself right now — underway or just decided, with an entity to show.
        /// Settled once in Prepare.</summary>
        public bool Showcasing { get; private set; }

        /// <summary>Whether line-of-sight is in effect this frame.</summary>
        public bool Fogged { get; private set; }

        /// <summary>Every sight cone cast this frame: one per living teammate of the watched fighter.</summary>
        public readonly List<M.SightCone> Looks = new List<M.SightCone>();

        /// <summary>Each cone's fan of points, parallel to <see cref="Looks"/>, for a view to draw its own way.</summary>
        public IReadOnlyList<SightFan> Sight => sightFans;

        /// <summary>Settle everything this frame shows: showcase, ghost state, cast clocks, fog, cursors, screen effects and camera.</summary>
        public void Prepare()
        {
            // Showcase only counts while the match is underway, in a clean sweep's round over or
            // just finished; in any other state the camera follows the target as normal.
            Showcasing = Showcase != null && Match != null
                && (Match.State == M.MatchState.Playing || Match.State == M.MatchState.Finished
                    || Match.State == M.MatchState.RoundOver && Match.Sweeping);
            // Slows the view clock to a third, so cast bars fill at the showcase pace; 6 ticks
            // become 2.
            if (Showcasing && Match.State == M.MatchState.Playing) ClockTicks /= 3f;
            var eyes = Watched;
            GhostWorld = eyes != null && eyes.IsGhost;
            // The steps below depend on this order: cursors consult FogHides, so the fog must be
            // settled first.
            TrackMountCasts();
            PrepareFog(eyes);
            CollectCursors();
            PrepareScreenEffects(eyes);
            Camera = PrepareCamera();
        }

        void CollectCursors()
        {
            // Rebuilt every frame; marks from the previous frame never carry over.
            Cursors.Clear();
            WatchedCursor = null;
            // A ghost's screen draws no cursors.
            if (World == null || GhostWorld) return;
            foreach (var f in World.Fighters)
            {
                if (f.IsGhost || FogHides(f)) continue;
                bool watched = ShowsWatchedCursor && f == Watched;
                bool line = f.TickViewFlags.Contains(ViewFlags.CursorLine);
                // The watched fighter's own mark is drawn even without the show_cursor flag, when
                // ShowsWatchedCursor is set.
                bool mark = watched || f.TickViewFlags.Contains(ViewFlags.ShowCursor);
                if (!line && !mark) continue;
                Cursors.Add(new CursorMark { Fighter = f, At = f.Cursor, Line = line, Mark = mark, Watched = watched });
                if (watched && mark) WatchedCursor = f.Cursor;
            }
        }

        void PrepareScreenEffects(M.Fighter f)
        {
            BlindAt = null;
            // Blind takes precedence over blind_cursor: the marker sits on the fighter rather than
            // on the local pointer.
            if (f != null && f.TickViewFlags.Contains(ViewFlags.Blind)) BlindAt = Interpolation.Position(f);
            else if (f != null && f.TickViewFlags.Contains(ViewFlags.BlindCursor)) BlindAt = Cursor;
            // Negative flash values are clamped to no whiteout.
            Whiteout = f != null ? UnityEngine.Mathf.Max(0f, f.Flash) : 0f;
            WhiteoutAt = f != null ? Interpolation.Position(f) : UnityEngine.Vector2.zero;
        }

        CameraIntent PrepareCamera()
        {
            var target = CameraTarget;
            // Falls back to 0.3 when there is no match or no rules.
            float minZoom = Match?.Rules?.Mode.MinZoom ?? 0.3f;
            // A showcase overrides the camera target and every camera flag.
            if (Showcasing)
                return new CameraIntent { Follows = true, MinZoom = minZoom, Target = Interpolation.Position(Showcase), Showcase = true };
            if (target == null)
                return CameraFallback.HasValue
                    ? new CameraIntent { Follows = true, Target = CameraFallback.Value, MinZoom = minZoom }
                    : default(CameraIntent);

            var at = Interpolation.Position(target);
            var flags = target.TickViewFlags;
            return new CameraIntent
            {
                Follows = true,
                MinZoom = minZoom,
                Target = at,
                Drunk = flags.Contains(ViewFlags.DrunkCamera),
                HoldLead = flags.Contains(ViewFlags.HoldCamera),
                Spin = flags.Contains(ViewFlags.DumbSpinCw) ? 1 : flags.Contains(ViewFlags.DumbSpinCcw) ? -1 : 0,
                Lead = StickAim.HasValue ? (target == Local ? StickAim : at) : null,
            };
        }

        /// <summary>
        /// Build <see cref="Looks"/> and <see cref="Sight"/> from the rules and the watched fighter. Fills nothing when
        /// fog is off or there is no watched fighter.
        /// </summary>
        void PrepareFog(M.Fighter eyes)
        {
            // Cleared before the fog check, so an unfogged frame leaves no stale cones or cached
            // results behind.
            Looks.Clear();
            sightFans.Clear();
            fogHidden.Clear();
            var rules = Match?.Rules;
            Fogged = rules != null && rules.Mode.FogOfWar && eyes != null && !eyes.Def.NonCombatant && !GhostWorld && World != null
                && !RevealsHidden;
            if (!Fogged) return;

            var m = rules.Mode;
            sightLines.Refresh(World);
            // The half-angle is capped at 180 degrees, so a fog angle over 360 still gives a full
            // circle.
            var half = UnityEngine.Mathf.Min(180f, m.FogDegrees * 0.5f) * UnityEngine.Mathf.Deg2Rad;
            // Vision shared by team: every living teammate casts a cone from where it stands.
            foreach (var p in World.Fighters)
            {
                if (((M.Entity)p).Team != ((M.Entity)eyes).Team || p.IsGhost || p.IsDead || p.Def.NonCombatant) continue;
                var at = Interpolation.Position(p);
                float facing = Interpolation.Rotation(p);

                // The local, watched fighter looks where his own pointer is.
                if (p == Local && p == Watched)
                {
                    var toCursor = Cursor - at;
                    // Inside 1 sim unit of the fighter, the direction to the pointer is unstable,
                    // so the interpolated facing is kept.
                    if (toCursor.sqrMagnitude > 1f) facing = M.SimMath.Angle(toCursor);
                }

                var cone = new M.SightCone
                {
                    Origin = at,
                    Facing = facing,
                    HalfAngle = half,
                    Length = m.FogLength,
                    Near = 56f,
                };
                Looks.Add(cone);
                // Fans are reused from the pool across frames, and grown only when this frame
                // casts more cones than any frame before.
                if (fanPool.Count <= sightFans.Count) fanPool.Add(new SightFan());
                var fan = fanPool[sightFans.Count];
                fan.Origin = at;
                sightLines.Fan(ref cone, fan.Points);
                sightFans.Add(fan);
            }
        }

        /// <summary>Whether the fog hides an opponent's body: hidden unless some cone sees it. The watched fighter,
        /// his team and level objects are never hidden.</summary>
        public bool FogHides(M.Entity e)
        {
            if (!Fogged) return false;
            // Watched is never null here, because Fogged requires a watched fighter.
            var team = ((M.Entity)Watched).Team;
            // Only opposing fighters and non-level actors of another team are tested; anything
            // else is never hidden.
            if (e is M.Fighter op ? (op == Watched || ((M.Entity)op).Team == team)
                : !(e is M.Actor a) || a.IsLevelObject || ((M.Entity)a).Team == team) return false;
            // Cached per entity id for the frame, so repeated queries cast against the cones only
            // once.
            if (fogHidden.TryGetValue(e.Id, out var hid)) return hid;
            var at = Interpolation.Position(e);
            // A capsule uses the longer of its two half-extents, so an entity counts as seen when
            // any part of it falls inside a cone.
            float radius = UnityEngine.Mathf.Max(e.HitBox.HalfWidth, e.Shape == M.ShapeKind.Capsule ? e.HitBox.HalfLength : 0f);
            hid = true;
            foreach (var look in Looks)
            {
                var cone = look;
                if (sightLines.Sees(ref cone, at, radius))
                {
                    hid = false;
                    break;
                }
            }
            fogHidden[e.Id] = hid;
            return hid;
        }

        /// <summary>The rider on this actor when it is a ridden mount; null otherwise.</summary>
        public bool RidesOn(M.Entity e, LookHints look, out M.Fighter rider)
            => (rider = RiderOf(World, e, look)) != null;

        /// <summary>The nearest living fighter of the actor's team to its seat, within <see cref="RideReach"/>,
        /// when the actor shows its riding frame.</summary>
        public static M.Fighter RiderOf(M.World world, M.Entity e, LookHints look)
        {
            // The rider is only looked for while the actor shows its riding column, and only when
            // the seat offset is positive.
            if (world == null || look == null || look.RidesOver <= 0f || !(e is M.Actor) || e.FrameCol != look.RideColumn) return null;
            var seat = e.Position + new UnityEngine.Vector2(0f, look.RidesOver);
            // Squared distances are compared, so the reach of 200 becomes a limit of 40000; a
            // fighter exactly at the reach is not a rider.
            float best = RideReach * RideReach;
            M.Fighter rider = null;
            foreach (var f in world.Fighters)
            {
                if (((M.Entity)f).Team != e.Team || f.IsGhost || f.IsDead || f.Def.NonCombatant) continue;
                float d = (f.Position - seat).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                rider = f;
            }
            return rider;
        }

        /// <summary>Whether an entity draws for the watched fighter.</summary>
        public bool Sees(M.Entity e)
        {
            if (e is M.Fighter f)
            {
                // A non-combatant is only drawn when it is the one being watched.
                if (f.Def.NonCombatant) return f == Watched;

                // A ghost's screen shows ghosts; a living screen shows no ghosts.
                if (GhostWorld) return f.IsGhost;
                if (f.IsGhost) return false;

                // Teammates and the watched fighter draw even when not visible; ShouldDraw then
                // gives them a silhouette.
                return (f.IsVisible || f == Watched || IsTeammate(f)) && !FogHides(f);
            }

            // A ghost sees only the actors marked visible to ghosts.
            if (GhostWorld && !(e is M.Actor layout && layout.Def.GhostVisible)) return false;

            // Any entity other than a fighter must also be seen by the local fighter, not only by
            // the watched one.
            return e.IsVisible && e.SeenBy(Local) && !FogHides(e);
        }

        bool IsTeammate(M.Fighter f) => Local != null && !Local.Def.NonCombatant && f != Local
            && ((M.Entity)f).Team == ((M.Entity)Local).Team;

        /// <summary>Whether <paramref name="e"/> draws at all, and how it is tinted — the rule every view
        /// shares. Out of sight, or dead: nothing. On a ghost's screen: dark. Unseen: a silhouette.
        /// Invulnerable: washed.</summary>
        public bool ShouldDraw(M.Entity e, out UnityEngine.Color tint)
        {
            tint = UnityEngine.Color.white;
            if (e.IsDead || !Sees(e)) return false;
            if (e is M.Fighter f)
            {
                // Precedence: the ghost screen's tint wins over the hidden silhouette, which wins
                // over the invulnerable wash.
                if (GhostWorld) tint = new UnityEngine.Color(0f, 0f, 0f, 0.8f);
                else if (!f.IsVisible) tint = new UnityEngine.Color(0f, 0f, 0f, 0.5f);
                else if (f.IsInvulnerable && !f.Def.NonCombatant) tint = new UnityEngine.Color(1f, 1f, 1f, 0.15f);
            }
            return true;
        }

        /// <summary>Whether a blow on this entity is shown: a ghost fighter by the living fighter rule,
        /// anything else when alive and seen.</summary>
        public bool SeesBlow(M.Entity e)
        {
            // A blow on a ghost still shows on a living screen, even though Sees rejects ghosts
            // there.
            if (e is M.Fighter f && f.IsGhost && !GhostWorld && !f.Def.NonCombatant)
                return (f.IsVisible || f == Watched || IsTeammate(f)) && !FogHides(f);
            return !e.IsDead && Sees(e);
        }

        /// <summary>Whether a stealthed fighter's shadow shows to the watched fighter, where it is drawn.</summary>
        public bool SeesStealthShadow(M.Entity e, UnityEngine.Vector2 drawnAt)
        {
            if (!(e is M.Fighter f) || GhostWorld || Watched == null) return false;
            if (FogHides(f)) return false;
            return f.StealthShadowShowsTo(Watched, drawnAt, Interpolation.Position(Watched), World.Config.StealthShadowRadius);
        }

        /// <summary>Whether a fighter's nameplate draws.</summary>
        public bool ShowsNameplate(M.Fighter f, bool drawn) =>
            drawn && !f.IsGhost && f.IsVisible && !f.Def.NonCombatant && !GhostWorld;

        /// <summary>Whether status overlays draw.</summary>
        public bool ShowsStatusOverlays(bool drawn) => drawn && !GhostWorld;

        public bool ShowsMountCast(M.Fighter f, bool drawn, out float progress)
        {
            progress = 0f;
            // Progress is 0 and the result false when there is no tracked cast.
            if (!drawn || GhostWorld || f.IsGhost || !castStarts.TryGetValue(f.Id, out var cast)) return false;
            float span = cast.Item2 != null ? CastTimes.Of(cast.Item2) : CastTimes.Mount;
            // The span is floored at 1 tick, so a zero or unset length never divides by zero. For
            // example, 30 ticks into a 60-tick cast gives 0.5.
            progress = UnityEngine.Mathf.Clamp01((castClock - cast.Item1) / UnityEngine.Mathf.Max(1f, span));
            return true;
        }

        /// <summary>What a cast bar is filled with: the cast's own colour when it has one, the default fill otherwise.</summary>
        public UnityEngine.Color CastFill(M.Fighter f) =>
            castStarts.TryGetValue(f.Id, out var cast) && cast.Item2 is { CastBarColor: { } c }
                ? new UnityEngine.Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f)
                : CastBarLook.Fill;

        /// <summary>The status a cast on this fighter runs — a status with a cast bar, or mounting.</summary>
        static bool CastOf(M.Fighter f, out M.StatusDef cast)
        {
            cast = null;
            foreach (var st in ((M.Entity)f).Statuses)
                if (!st.Expired && st.Def.HasCastBar) { cast = st.Def; return true; }
            // A status with a cast bar wins; plain mounting reports true with a null cast, and
            // Mount then supplies the length.
            return ((M.Entity)f).HasStatus("mounting");
        }

        /// <summary>How long a mount cast takes on this match: the ruleset's figure when it has one, else the
        /// tuning value, else 60 ticks.</summary>
        public static float MountCastLength(M.Match match, P.ContentDatabase content)
        {
            int length = match?.Rules?.Mode.MountCastTicks ?? 0;
            if (length <= 0)
                return content?.GetTuning("mount", "cast_time") ?? 60f;
            return length;
        }

        /// <summary>Remember when each cast started, on the view's own clock; a new status restarts it.</summary>
        void TrackMountCasts()
        {
            // A new world resets the clock and every cast start, so old fighter ids never carry
            // over.
            if (World != castWorld) { castWorld = World; castStarts.Clear(); castClock = 0; }
            // The clock only moves forward; a negative ClockTicks is ignored.
            castClock += UnityEngine.Mathf.Max(0, ClockTicks);

            castEnded.Clear();
            // Every tracked cast starts out as ended; a fighter still casting takes his off the
            // list below.
            castEnded.AddRange(castStarts.Keys);
            if (World == null) return;
            foreach (var f in World.Fighters)
                if (!f.IsGhost && CastOf(f, out var cast))
                {
                    castEnded.Remove(f.Id);
                    // Only a different status restarts the cast; an ongoing cast keeps its start
                    // time.
                    if (!castStarts.TryGetValue(f.Id, out var seen) || seen.Item2 != cast)
                        castStarts[f.Id] = (castClock, cast);
                }
            foreach (var gone in castEnded) castStarts.Remove(gone);
        }

        /// <summary>Whether an entity shows with debug layers: always when hidden things are revealed.</summary>
        public bool DebugShows(M.Entity e) => RevealsHidden || Sees(e);

        /// <summary>Whether an effect shows: gravestones always, ghost-only effects only on a ghost's screen,
        /// and the rest only on a living one.</summary>
        public bool ShowsEffect(P.EffectJson def)
        {
            bool ghostOnly = def != null && def.ghostOnly;
            // A gravestone shows on both screens, whatever its ghostOnly setting.
            if (def != null && def.gravestone) return true;
            return GhostWorld ? ghostOnly : !ghostOnly;
        }

        /// <summary>Whether an effect draws as a silhouette: a gravestone on a ghost's screen.</summary>
        public bool ShowsAsSilhouette(P.EffectJson def) => GhostWorld && def != null && def.gravestone;

        /// <summary>
        /// Keyed by entity id: the clock reading at the start of the cast, and the status that
        /// drives it, null for mounting.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, (float, M.StatusDef)> castStarts =
            new System.Collections.Generic.Dictionary<int, (float, M.StatusDef)>();
        readonly System.Collections.Generic.List<int> castEnded = new System.Collections.Generic.List<int>();

        readonly M.SightLines sightLines = new M.SightLines();
        readonly System.Collections.Generic.List<SightFan> sightFans = new System.Collections.Generic.List<SightFan>();
        readonly System.Collections.Generic.List<SightFan> fanPool = new System.Collections.Generic.List<SightFan>();
        readonly System.Collections.Generic.Dictionary<int, bool> fogHidden = new System.Collections.Generic.Dictionary<int, bool>();
    }
}
