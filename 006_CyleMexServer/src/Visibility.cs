using CyleMex.Model;
using CyleMex.Net;
using UnityEngine;

namespace CyleMex.Server
{
    /// <summary>Snapshot-level visibility tuning.</summary>
    public sealed class VisibilityOptions
    {
        /// <summary>Whether actors that were already sent once keep going out in snapshots.</summary>
        public bool SendStaticsInSnapshots;

        /// <summary>Radius of the circle a blinded recipient still sees.</summary>
        public float BlindRadius = 126f;

        /// <summary>Tolerance so edges do not flicker.</summary>
        public float BlindSlack = 32f;

        /// <summary>
        /// Relevance-culling rectangle around the watched fighter: these half
        /// extents plus the margin. Only consulted once the playable rect is
        /// wider or taller than twice that.
        /// </summary>
        public float ViewHalfWidth = 6400f;
        public float ViewHalfHeight = 3600f;
        public float AoiMargin = 400f;

        /// <summary>Added to a stealth shadow's radius.</summary>
        public float StealthShadowSlack = 32f;
    }

    /// <summary>
    /// Everything visibility needs to know about one recipient, captured once per
    /// tick per recipient.
    /// </summary>
    public readonly struct ViewPoint
    {
        public readonly ushort PlayerId;

        /// <summary>The recipient's own fighter, when it has a living one.</summary>
        public readonly Fighter Own;

        /// <summary>
        /// The fighter whose view the recipient has: the living fighter its own
        /// fighter's view target names, otherwise its own fighter.
        /// </summary>
        public readonly Fighter Watched;

        /// <summary>Whether the recipient sees the ghost world.</summary>
        public readonly bool GhostWorld;

        /// <summary>The watched fighter is the recipient's own, or the recipient sits in a spectator slot.</summary>
        public readonly bool Private;

        /// <summary>Whether the own fighter's view flags include blind or blind_cursor.</summary>
        public readonly bool Blind;

        /// <summary>Center of the blind circle: the own fighter's position under blind, otherwise its cursor.</summary>
        public readonly Vector2 BlindCenter;

        /// <summary>Radius of the blind circle.</summary>
        public readonly float BlindRadius;

        /// <summary>Tolerance so edges do not flicker.</summary>
        public readonly float BlindSlack;

        /// <summary>Whether relevance culling applies (the playable rect is wide).</summary>
        public readonly bool Culls;
        public readonly Rect Aoi;

        /// <summary>A stealth shadow's radius plus slack; 0 when there is none.</summary>
        public readonly float ShadowReach;

        /// <summary>Whether actors already sent once are sent again.</summary>
        public readonly bool SendsStatics;

        private ViewPoint(
            ushort playerId,
            Fighter own,
            Fighter watched,
            bool inSpectatorSlot,
            Rect? aoi,
            VisibilityOptions options,
            float shadowRadius)
        {
            PlayerId = playerId;
            Own = own;
            Watched = watched;
            GhostWorld = watched != null && watched.IsGhost;
            Private = watched != null && (ReferenceEquals(watched, own) || inSpectatorSlot);
            // blind centers the circle on the fighter; blind_cursor alone centers it on the
            // cursor.
            Blind = own != null && (own.TickViewFlags.Contains("blind") || own.TickViewFlags.Contains("blind_cursor"));
            BlindCenter = own == null ? Vector2.zero : own.TickViewFlags.Contains("blind") ? own.Position : own.Cursor;
            BlindRadius = options.BlindRadius;
            BlindSlack = options.BlindSlack;
            Culls = aoi != null;
            Aoi = aoi ?? new Rect();
            ShadowReach = shadowRadius > 0f ? shadowRadius + options.StealthShadowSlack : 0f;
            SendsStatics = options.SendStaticsInSnapshots;
        }

        public static ViewPoint For(Match match, in Recipient recipient, VisibilityOptions options)
        {
            Fighter own = match.FindPlayer(recipient.PlayerId)?.Fighter;
            if (own != null && own.IsDead) own = null;
            Fighter watched = WatchedBy(match.World, own);
            return new ViewPoint(recipient.PlayerId, own, watched, recipient.InSpectatorSlot,
                AreaOfInterest(match.World, watched, options), options, match.World.Config.StealthShadowRadius);
        }

        private static Fighter WatchedBy(World world, Fighter own)
        {
            if (own == null || own.ViewTargetId == 0) return own;
            return world.Find(own.ViewTargetId) is Fighter target && !target.IsDead ? target : own;
        }

        private static Rect? AreaOfInterest(World world, Fighter watched, VisibilityOptions options)
        {
            float halfWidth = options.ViewHalfWidth + options.AoiMargin;
            float halfHeight = options.ViewHalfHeight + options.AoiMargin;
            Rect playable = world.Config.Bounds;
            // No culling when the bounds fit in both directions or nothing is watched; with
            // defaults the box is 6800 by 4000 half extents, so culling starts past 13600 wide or
            // 8000 tall.
            if (playable.width <= 2f * halfWidth && playable.height <= 2f * halfHeight || watched == null) return null;
            return Rect.MinMaxRect(watched.Position.x - halfWidth, watched.Position.y - halfHeight,
                watched.Position.x + halfWidth, watched.Position.y + halfHeight);
        }
    }

    /// <summary>
    /// Snapshot visibility, decided on the server. It reduces what is sent,
    /// not what is simulated.
    /// </summary>
    public static class Visibility
    {
        /// <summary>
        /// Whether `e`'s record goes into this recipient's frame. Actors already
        /// sent once are left out unless statics are sent.
        /// </summary>
        public static bool Allows(in ViewPoint v, Entity e)
        {
            // Dead entities are never sent; actors already sent once go out again only when
            // statics are sent.
            if (e.IsDead || e is Actor { SentOnce: true } && !v.SendsStatics) return false;
            return AllowsAlive(v, e, shadows: true);
        }

        /// <summary>
        /// Whether a per-send emitter's record goes into this recipient's frame.
        /// Stealth shadows are not considered here.
        /// </summary>
        public static bool AllowsEmitter(in ViewPoint v, Entity emitter) => AllowsAlive(v, emitter, shadows: false);

        private static bool AllowsAlive(in ViewPoint v, Entity e, bool shadows)
        {
            // Under blind only the own fighter is exempt from the circle; even the watched fighter
            // is left out when outside it.
            if (v.Blind && !ReferenceEquals(e, v.Own) && !InsideBlindCircle(v, e)) return false;
            // The own and watched fighters pass the culling rectangle even outside it.
            if (v.Culls && !Inside(v.Aoi, e.Position) && !ReferenceEquals(e, v.Own) && !ReferenceEquals(e, v.Watched))
                return false;
            if (e is Fighter f)
            {
                // The own fighter is always sent once blind and culling pass, ghost or not.
                if (ReferenceEquals(f, v.Own)) return true;
                if (f.Def.NonCombatant) return false;
                // The watched fighter goes out for a private view or to its own team.
                if (v.Watched != null && ReferenceEquals(f, v.Watched) &&
                    (v.Private || v.Own != null && f.Team == v.Own.Team)) return true;
                // Ghost and living worlds are kept apart for all other fighters, teammates
                // included.
                if (v.GhostWorld != f.IsGhost) return false;
                if (v.Own != null && !v.Own.Def.NonCombatant && f.Team == v.Own.Team) return true;
                if (f.IsVisible) return true;
                // While hidden, a stealth shadow may still show it to the watched fighter.
                return shadows && f.StealthShadowShowsTo(v.Watched, f.Position, v.Watched?.Position ?? default, v.ShadowReach);
            }
            // Non-fighters need GhostVisible to show in the ghost world and must still be visible
            // and seen by the own fighter.
            if (v.GhostWorld && !(e is Actor actor && actor.Def.GhostVisible)) return false;
            return e.IsVisible && e.SeenBy(v.Own);
        }

        /// <summary>How `f`'s cursor is shown for this recipient — the same rule the client applies.</summary>
        public static CursorMode CursorOf(in ViewPoint v, Fighter f)
        {
            if (f.IsGhost || v.GhostWorld) return CursorMode.None;
            CursorMode mode = CursorMode.None;
            if (f.TickViewFlags.Contains("cursor_line")) mode |= CursorMode.Line;
            if (f.TickViewFlags.Contains("show_cursor")) mode |= CursorMode.Dot;
            // A non-combatant or ghost watching another fighter sees its cursor dot.
            if (f == v.Watched && f != v.Own && v.Own != null &&
                (v.Own.Def.NonCombatant || v.Own.IsGhost)) mode |= CursorMode.Dot;
            return mode;
        }

        private static bool Inside(Rect r, Vector2 p) =>
            p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;

        private static bool InsideBlindCircle(in ViewPoint v, Entity e)
        {
            HitShape hit = e.HitBox;
            // The hitbox half-diagonal lets an entity whose body reaches into the circle count as
            // inside; a half width of 3 and half length of 4 add 5.
            float extent = Mathf.Sqrt(hit.HalfWidth * hit.HalfWidth + hit.HalfLength * hit.HalfLength);
            // A non-finite extent adds nothing, so a bad hitbox cannot widen the circle without
            // bound.
            float reach = v.BlindRadius + v.BlindSlack + (SimLimits.IsFinite(extent) ? extent : 0f);
            return (e.Position - v.BlindCenter).sqrMagnitude <= reach * reach;
        }
    }
}
