/*
 * Builds a 3D actor from a model's parts and re-poses and recolours it on every call. The
 * constructor creates one GameObject per part, gives it the part's mesh, and hangs it under its
 * named parent part or the scaling node at a rest offset. Apply then places the rig on an entity's
 * footing, scales it and filters parts by frame column, row and tint. Place and PlaceDecor do the
 * same work without an entity. Each shown sub-mesh is painted through one reused property block,
 * and Waddle adds motion on top of whatever pose the last placement call set.
 */
using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Presentation;
using UnityEngine;
namespace CyleMex.View3D
{
    /// <summary>
    /// One 3D actor, built from its model: every part is a child at its rest pose under a
    /// scaling node beneath Root, parented to its parent part where the model names one.
    /// </summary>
    public sealed class ActorRig
    {
        /// <summary>The smaller of the entity's width and length, clamped to a sensible range.</summary>
        public static float Footprint(Entity e) { return Mathf.Clamp(Mathf.Min(e.Width, e.Length), 6f, 160f); }
        public readonly GameObject Root;
        public readonly Model3D Model;
        /// <summary>
        /// Every top-level part hangs from this node, and its localScale carries the model's size
        /// so that Root keeps unit scale.
        /// </summary>
        readonly Transform scaler;
        readonly PartView[] parts;
        /// <summary>
        /// Shared by every sub-mesh: both properties are set before each SetPropertyBlock call, so
        /// no value carries over from the last slot.
        /// </summary>
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int SolidId = Shader.PropertyToID("_Solid");
        /// <summary>
        /// Holds renderers with at least one see-through slot, added once each; only these get the
        /// flatOrder sorting order.
        /// </summary>
        readonly List<MeshRenderer> seeThrough = new List<MeshRenderer>();
        float clock;     // ticks accumulated — part spins count from here

        public ActorRig(Model3D model, Material material, Material seeThroughMaterial, Transform parent, string label)
        {
            Model = model;
            Root = new GameObject(label);
            Root.transform.SetParent(parent, false);
            scaler = new GameObject("Model").transform;
            scaler.SetParent(Root.transform, false);

            // On duplicate part names the later part wins, so children naming that parent attach
            // to the last one.
            var byName = new Dictionary<string, PartView>();
            var list = new List<PartView>();
            foreach (var part in model.Parts) {
                var go = new GameObject(part.Name);
                go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                // There is one material slot per colour; Labels is read at the same index, so it
                // must be at least as long as Colors.
                var mats = new Material[part.Colors.Length];
                var transparent = false;
                for (var m = 0; m < mats.Length; m++) {
                    var r = IsSeeThrough(part.Labels[m]);
                    mats[m] = r ? seeThroughMaterial : material;
                    transparent |= r;
                }
                renderer.sharedMaterials = mats;
                if (transparent) seeThrough.Add(renderer);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                var view = new PartView { Part = part, Transform = go.transform, Renderer = renderer };
                byName[part.Name] = view;
                list.Add(view);
            }
            // This is a second pass because a parent may appear later in the list than its child.
            foreach (var view in list) {
                // A part naming itself or an unknown parent falls back to the scaler.
                var hasParent = view.Part.Parent != null && view.Part.Parent != view.Part.Name
                    && byName.ContainsKey(view.Part.Parent);
                var parentView = hasParent ? byName[view.Part.Parent] : null;
                view.Transform.SetParent(hasParent ? parentView.Transform : scaler, false);
                // Pivots are in model space, so the local offset is the pivot minus the parent's
                // pivot. For example, pivot (0,2,0) under parent (0,1,0) gives rest (0,1,0).
                view.Rest = view.Part.Pivot - (hasParent ? parentView.Part.Pivot : Vector3.zero);
                view.Transform.localPosition = view.Rest;
            }
            parts = list.ToArray();
        }

        /// <summary>The highest point of the shown parts' rendered bounds, above Root's x/z.
        /// No shown parts → Root.</summary>
        public Vector3 Top
        {
            get
            {
                // Starting from Root's height means Top is never below Root.
                var p = Root.transform.position;
                var top = p.y;
                foreach (var part in parts)
                    if (part.Shown && part.Renderer.gameObject.activeInHierarchy)
                        top = Mathf.Max(top, part.Renderer.bounds.max.y);
                return new Vector3(p.x, top, p.z);
            }
        }

        public void Apply(Entity e, Vector2 at, float rotation, float ticks, Color sightTint, LookHints look, int flatOrder)
        {
            // Negative ticks are ignored, so the clock only moves forward.
            clock += Mathf.Max(0, ticks);
            // A model fitted to one hit-box shape shows only on entities with that shape.
            var shown = !Model.FitsHitBox || !Model.FitShape.HasValue || e.HitBox.Kind == Model.FitShape.Value;
            // The active flag is toggled only when it changes.
            if (scaler.gameObject.activeSelf != shown) scaler.gameObject.SetActive(shown);
            if (!shown) return;
            Root.transform.position = Space3D.OnFooting(e.HitBox, at);
            Root.transform.rotation = Quaternion.Euler(0, Space3D.Yaw(rotation + e.SpriteSpin), 0);
            // For example, size multiplier 2 and visual scale 1.5 give a unit of 0.03.
            var unit = 0.01f * e.FinalSizeMultiplier * e.VisualScale;
            // A hit-box fit stretches x to Length and z to Width. For example, length 80 and width
            // 40 give (0.8, 0.4 or unit, 0.4). Otherwise scaling is uniform, with PixelsPerUnit
            // floored at 0.01.
            scaler.localScale = Model.FitsHitBox
                ? new Vector3(e.Length * 0.01f, Model.FitsHeight ? e.Width * 0.01f : unit, e.Width * 0.01f)
                : Vector3.one * (unit * Mathf.Max(0.01f, Model.PixelsPerUnit));
            foreach (var renderer in seeThrough) renderer.sortingOrder = flatOrder;
            foreach (var part in parts)
                if (ShowPart(part, e))
                    PaintActor(part, e, sightTint, look);
        }

        /// <summary>An unframed model in team colours: it keeps every part it has, takes the
        /// team piece recolours and the given tint, and keeps its part spins turning.</summary>
        public void Place(Team team, Vector3 world, float rotation, float scale, float ticks, Color tint, int flatOrder)
        {
            clock += Mathf.Max(0, ticks);
            Root.transform.position = world;
            Root.transform.rotation = Quaternion.Euler(0, Space3D.Yaw(rotation), 0);
            // The scale is used as given, with no 0.01 factor applied.
            scaler.localScale = Vector3.one * scale;
            foreach (var renderer in seeThrough) renderer.sortingOrder = flatOrder;
            // With a null entity the frame and tint filters are skipped, so only Hidden parts drop
            // out.
            foreach (var part in parts)
                if (ShowPart(part, null)) PaintPlain(part, team, tint);
        }

        /// <summary>Scenery in the world: no frame, just the neutral team recolour.</summary>
        public void PlaceDecor(Vector3 world, float rotation, float width, float length)
        {
            Root.transform.position = world;
            Root.transform.rotation = Quaternion.Euler(0, Space3D.Yaw(rotation), 0);
            // This matches Apply's sizing, but the unit is a fixed 0.01 with no entity
            // multipliers. The clock does not advance here, so spins hold still.
            scaler.localScale = Model.FitsHitBox
                ? new Vector3(length * 0.01f, Model.FitsHeight ? width * 0.01f : 0.01f, width * 0.01f)
                : Vector3.one * (0.01f * Mathf.Max(0.01f, Model.PixelsPerUnit));
            foreach (var part in parts)
                if (ShowPart(part, null)) PaintPlain(part, Team.Neutral, Color.white);
        }

        /// <summary>Walk-in-place for the rig: lift it along the world up axis, sway it sideways,
        /// rock it, and breathe the stride into the vertical scale, on top of the current pose.</summary>
        public void Waddle(float waddle, float stride, float height)
        {
            // Near-zero waddle returns early and leaves the pose untouched. Waddle adds to
            // position, rotation and scale, so it compounds unless a placement call resets them
            // first.
            if (waddle <= 0.001f) return;
            // The hop uses |amp|, giving two lifts per stride cycle, while the sideways sway uses
            // the signed value.
            var amp = Mathf.Sin(stride);
            var where = Root.transform;
            where.position += Vector3.up * (WaddleHop * height * Mathf.Abs(amp) * waddle) + where.right * (0.06f * height * amp * waddle);
            where.rotation *= Quaternion.Euler(10f * waddle * Mathf.Sin(2 * stride), 10f * waddle * Mathf.Cos(stride), 12f * waddle * amp);
            // Sides scale by 1/sqrt(breath), so volume stays constant. For example, waddle 1 and
            // stride 0 give breath 0.88, sides about 1.066, and 1.066² × 0.88 ≈ 1.
            var breath = 1f - 0.12f * waddle * Mathf.Cos(2 * stride);
            var sides = 1f / Mathf.Sqrt(breath);
            scaler.localScale = Vector3.Scale(scaler.localScale, new Vector3(sides, breath, sides));
        }

        bool ShowPart(PartView part, Entity framed)
        {
            var columns = part.Part.Columns;
            var rows = part.Part.Rows;
            var frameMatches = false;
            // A null Columns or Rows list accepts any frame. Past those checks, Always shows
            // regardless of tint; otherwise a Tinted part needs a tinted entity, and any other
            // setting needs an untinted one.
            if (!part.Part.Hidden && (framed == null || columns == null || System.Array.IndexOf(columns, framed.FrameCol) >= 0)
                && (framed == null || rows == null || System.Array.IndexOf(rows, framed.FrameRow) >= 0))
                frameMatches = framed == null || part.Part.Tint == PartTint.Always || (part.Part.Tint == PartTint.Tinted) == Tinted(framed);
            var visible = frameMatches;
            // Shown starts true, matching a new GameObject, so SetActive runs only on real
            // changes.
            if (visible != part.Shown) { part.Shown = visible; part.Transform.gameObject.SetActive(visible); }
            if (visible && part.Part.Spin != Vector3.zero)
                part.Transform.localRotation = Quaternion.Euler(part.Part.Spin * clock);
            return visible;
        }

        /// <summary>Whether the entity carries a tint darker than plain white.</summary>
        static bool Tinted(Entity e) { return e.Tint.r + e.Tint.g + e.Tint.b < 2.95f; }

        void PaintActor(PartView part, Entity e, Color sightTint, LookHints look)
        {
            var colors = part.Part.Colors;
            var labels = part.Part.Labels;
            for (var m = 0; m < colors.Length; m++) {
                Color color;
                var solid = 0f;
                // Plain shape slots get alpha ×0.7. Shapebase brings that to 0.805, while
                // shapefloor brings it to 0.245 and sets _Solid to 1.
                if (IsShape(labels[m])) {
                    color = EntityLook.Body(e, sightTint, look, 0f);
                    color.a *= 0.7f;
                    if (labels[m].StartsWith("shapebase")) color.a *= 1.15f;
                    else if (labels[m].StartsWith("shapefloor")) { color.a *= 0.35f; solid = 1f; }
                } else if (IsSeeThrough(labels[m])) {
                    // Glass slots pass their modelled colour in and have their alpha scaled by
                    // 0.45.
                    color = EntityLook.Body(e, sightTint, look, 0f, colors[m]);
                    color.a *= 0.45f;
                } else {
                    // Opaque slots get team recolouring, and their alpha is forced to 1 whatever
                    // the look returned.
                    color = EntityLook.Body(e, sightTint, look, 0f, TeamPiece(labels[m], e.Team, colors[m]));
                    color.a = 1f;
                }
                block.SetColor(ColorId, color);
                block.SetFloat(SolidId, solid);
                // The block applies only to material slot m of this renderer.
                part.Renderer.SetPropertyBlock(block, m);
            }
        }

        void PaintPlain(PartView part, Team team, Color tint)
        {
            var colors = part.Part.Colors;
            var labels = part.Part.Labels;
            for (var m = 0; m < colors.Length; m++) {
                // The tint multiplies all four channels of the piece colour.
                var color = TeamPiece(labels[m], team, colors[m]) * tint;
                block.SetColor(ColorId, color);
                block.SetFloat(SolidId, 0f);
                part.Renderer.SetPropertyBlock(block, m);
            }
        }

        static bool IsShape(string label) { return label != null && label.StartsWith("shape"); }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this means any shape label, or a non-null label
        /// starting with "glass".
        /// </summary>
        static bool IsSeeThrough(string label) { return IsShape(label) || label != null && label.StartsWith("glass"); }

        /// <summary>Team-colour pieces take the owner's swatch: teamglow is the lighter trim,
        /// teamdark the shade; a neutral team's glow is a silver-white.</summary>
        static Color TeamPiece(string label, Team team, Color modelled)
        {
            // Labels that do not start with "team" keep the modelled colour unchanged.
            if (label == null || !label.StartsWith("team")) return modelled;
            var trim = TeamColors.Swatch(team);
            if (label.StartsWith("teamglow"))
                return team == Team.Neutral ? new Color(0.92f, 0.92f, 0.92f) : Color.Lerp(trim, Color.white, 0.35f);
            // Teamdark is the swatch times 0.55; any other "team" label takes the swatch itself.
            return label.StartsWith("teamdark") ? trim * 0.55f : trim;
        }

        /// <summary>
        /// Waddle multiplies this by the height passed in and by |sin(stride)| × waddle, so the
        /// peak lift is 20% of that height.
        /// </summary>
        public const float WaddleHop = 0.2f; // of the rig's height

        sealed class PartView
        {
            public Model3D.Part Part;
            public Transform Transform;
            public MeshRenderer Renderer;
            /// <summary>
            /// This is the local position set at build time, relative to the parent part or the
            /// scaler.
            /// </summary>
            public Vector3 Rest;
            public bool Shown = true;
        }
    }
}
