using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using CyleMex.Model;
using CyleMex.Scripting;
using UnityEngine;

namespace CyleMex.Presentation
{
#if CYLEMEX_STRAY_VIEW_API // a stray copy: IMatchView.cs and IModelPreview.cs are the ones built
    /// <summary>
    /// How this world looks. Read-only on the world: a view observes ids, colours and feelings, and
    /// decides what to draw.
    /// </summary>
    public interface IMatchView
    {
        /// <summary>The view registry's id for the view — what <c>options.view.id</c> and the picker use.</summary>
        string Id { get; }

        /// <summary>Owns the scene; called once with the entry's initial data.</summary>
        void Build(JObject initialData = null);
        /// <summary>Observes what just happened (hits, deaths, the end) and may ask the host to move on.</summary>
        void Observe(World world, IMatchHost host);
        /// <summary>
        /// Rebuilds the scene from the world, for the view the viewer just switched to.
        /// Scene nodes and matter are per-view; this never touches simulated state.
        /// </summary>
        void Adopt(World world);
        /// <summary>Like <see cref="Observe"/>, but walks from the simulation's own time.</summary>
        void RenderFrame(World world, IMatchHost host);
        /// <summary>Jumps to the world's state with no visual lag — an entry, a restart, the edges of a jump.</summary>
        void Settle(World world);
        /// <summary>Freezes visual state for a typing modal; relative motion is counted in render frames.</summary>
        void Pause(bool paused);
        /// <summary>
        /// Walks what the simulation produced since the last sync, without stepping it — for a
        /// match open only to be looked at.
        /// </summary>
        void Sync(World world);
        /// <summary>True while a jump is being shown; the world waits on its clock until it lands.</summary>
        bool IsJumping { get; }
    }
#endif

    /// <summary>
    /// Everything the width a view needs from its surroundings, besides the world — so a view can be
    /// stood up without the host behind it, which is what a view's own test does. The assets and
    /// the sound a view is handed separately, as what the host resolved for a content mod; the rest
    /// is surface a view draws into and reads.
    /// </summary>
    public sealed class ViewServices
    {
        /// <summary>The content mod's assets, if it has any; a view falls back to its own marks when missing.</summary>
        public AssetService Assets;
        /// <summary>Where <c>ui.sound</c> and a play intro's cue land.</summary>
        public ISoundPlayer Sounds;
    }

#if CYLEMEX_STRAY_VIEW_API // a stray copy: IMatchView.cs and IModelPreview.cs are the ones built
    /// <summary>
    /// Draws a 3D model for a world object from a content mod's <c>Models3D</c> files. The
    /// host supplies the component while the <c>voxel</c> view is mounted; without it a view
    /// keeps the flat markers it has.
    /// </summary>
    public interface IModelPreview
    {
        Texture Render(string modelId, float[] eyeRatio);
        Texture Render(string modelId, float[] eyeRatio, Color headgearColour);
        Texture Render(string modelId, float[] eyeRatio, Color headgearColour,
            Color tunicColour, Color bootColour);
        /// <summary>
        /// As <see cref="Render(string, float[], Color, Color, Color)"/>, with the headgear, skin
        /// and coat ids on the body (optional; 0 leaves the scene's own).
        /// </summary>
        Texture Render(string modelId, float[] eyeRatio, Color headgearColour,
            Color tunicColour, Color bootColour, uint headgearId, uint skinId, uint coatId);
    }
#endif

    /// <summary>
    /// The views a match can be shown in, registered by id and ordered for the picker.
    /// 2D is the built-in and is not an entry here.
    /// </summary>
    public static class MatchViews
    {
        public const string DefaultId = "2d";

        public sealed class Entry
        {
            public string Id;
            public string Name;
            public Func<IMatchView> Create;
            public bool Experimental;
            public int Order;
        }

        static readonly List<Entry> entries = new List<Entry>();

        public static IReadOnlyList<Entry> All => entries;

        /// <summary>Registers one. Re-registering an id replaces it; ids compare ignoring case.</summary>
        public static void Register(string id, string name, Func<IMatchView> create,
            bool experimental = false, int order = 0)
        {
            // An empty id would be unreachable, because Find returns null for it.
            if (string.IsNullOrEmpty(id))
                throw new ArgumentException("A view needs an id.", nameof(id));
            if (create == null) throw new ArgumentNullException(nameof(create));
            // Removing entries that match while ignoring case keeps one entry per id; the last one
            // registered wins.
            entries.RemoveAll(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
            entries.Add(new Entry { Id = id, Name = name ?? id, Create = create,
                Experimental = experimental, Order = order });
            // Sorted by Order, then ordinally by id, so the picker's order does not depend on
            // registration order.
            entries.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order)
                : string.CompareOrdinal(a.Id, b.Id));
        }

        public static Entry Find(string id)
        {
            // Null or empty returns null, not the default view; the caller handles the 2D
            // fallback.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (Entry entry in entries)
                if (string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase)) return entry;
            return null;
        }
    }

    /// <summary>
    /// A match's simulation steps on one fixed clock; what is drawn steps on the display's clock.
    /// This keeps each entity's pose from the last tick, so a view can draw it in between.
    /// </summary>
    public sealed class RenderInterpolation
    {
        readonly Dictionary<int, Pose> previous = new Dictionary<int, Pose>();

        struct Pose
        {
            public Vector2 Position;
            public float Rotation;
        }

        /// <summary>
        /// How far along a body sits at the moment the screen is drawn, 0..1. The
        /// fixed step's clock against the display's — the same ratio <see cref="VfxRuntime"/> steps its
        /// particles by.
        /// </summary>
        public float Alpha = 1f;

        /// <summary>An entity drawn at its simulated pose, not interpolated.</summary>
        public int ExactId;

        /// <summary>More entities drawn at their simulated pose; null for none.</summary>
        public IReadOnlyCollection<int> ExactIds;

        /// <summary>
        /// The &amp;&amp; binds tighter than ||, so ExactId is tested alone and the set only when
        /// it is not null.
        /// </summary>
        bool IsExact(int id) => id == ExactId || ExactIds != null && Contains(ExactIds, id);

        static bool Contains(IReadOnlyCollection<int> ids, int id)
        {
            // A HashSet gets constant-time lookup; other collections are scanned one by one.
            if (ids is HashSet<int> set) return set.Contains(id);
            foreach (int each in ids)
                if (each == id) return true;
            return false;
        }

        public void Capture(World world)
        {
            // Cleared before filling, so entities that have been removed are not kept from one
            // tick to the next.
            previous.Clear();
            foreach (Entity entity in world.AllEntities())
                previous[entity.Id] = new Pose { Position = entity.Position, Rotation = entity.Rotation };
        }

        /// <summary>
        /// Where <paramref name="e"/> is at <see cref="Alpha"/>. Falls back to the simulated position
        /// where there is no previous one to come from (a viewer arriving at a world mid-jump),
        /// and where the distance covered this tick says there was no path to draw on — a portal
        /// arrival, a scripted warp: drawing one is drawing a position that never was between the two.
        /// </summary>
        public Vector2 Position(Entity e)
        {
            if (IsExact(e.Id)) return e.Position;
            if (!previous.TryGetValue(e.Id, out Pose from)) return e.Position;
            // Example: a move of 151 units in one tick snaps to the new position; 149 units is
            // interpolated. Squared lengths are compared to avoid a square root.
            if ((e.Position - from.Position).sqrMagnitude > SnapDistance * SnapDistance)
                return e.Position;
            // Unclamped, so an Alpha above 1 extrapolates instead of holding at the new pose.
            return Vector2.LerpUnclamped(from.Position, e.Position, Alpha);
        }

        /// <summary>
        /// <paramref name="e"/>'s facing at <see cref="Alpha"/>, swinging the short way around.
        /// </summary>
        public float Rotation(Entity e)
        {
            if (IsExact(e.Id)) return e.Rotation;
            if (!previous.TryGetValue(e.Id, out Pose from)) return e.Rotation;
            // The wrap takes the short way round, so a turn from 350° to 10° swings 20°, not 340°.
            return from.Rotation + SimMath.WrapAngle(e.Rotation - from.Rotation) * Alpha;
        }

        /// <summary>
        /// Past this, a body that moved further has moved farther than walking or being launched
        /// allows — a portal arrival or a scripted warp — and is drawn where it is.
        /// </summary>
        const float SnapDistance = 150f;
    }
}
