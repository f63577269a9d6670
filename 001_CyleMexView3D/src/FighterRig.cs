using System;
using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Presentation;
using UnityEngine;

namespace CyleMex.View3D
{
    /// <summary>
    /// Builds a fighter's figure under Root, Body and Model nodes, then poses, tints and fades its
    /// parts each call to Apply. Body carries the march and the pose's turn; Model scales the parts
    /// about the head.
    /// </summary>
    public sealed class FighterRig
    {
        /// <summary>
        /// Per-part state. At, Turn and Scale are eased toward the pose each call, and Rest is the
        /// part's pivot relative to its parent part.
        /// </summary>
        private sealed class PartView
        {
            public Model3D.Part Part;
            public Transform Transform;
            public MeshRenderer Renderer;
            public Material[] Solid;
            public Material[] Faded;
            public Vector3 Rest;
            /// <summary>
            /// Sign of the pivot's x: -1 or 1 picks the side for mirrored hand motion. A pivot
            /// exactly on x = 0 gives 0, which cancels every side-scaled term.
            /// </summary>
            public float Side;
            public Vector3 At;
            public Quaternion Turn = Quaternion.identity;
            public float Scale = 1;
            /// <summary>
            /// Mirrors the GameObject's active state, so SetActive is only called when visibility
            /// changes.
            /// </summary>
            public bool Shown;
        }

        private readonly Model3D model;
        public readonly GameObject Root;
        private readonly Transform body, scaler;
        private readonly PartView[] parts;
        private readonly PartView head, handLeft, handRight, weaponHand, otherHand;
        private readonly Vector3 headCentre;
        private readonly Material material, fadedMaterial;
        private readonly Mesh effectMesh;
        /// <summary>
        /// One block, reused for every renderer. It is filled anew before each SetPropertyBlock, so
        /// no colour carries over.
        /// </summary>
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private bool faded;
        private float clock, run, stun, glide, push;
        /// <summary>Free spin from the pose, in degrees.</summary>
        private float spin;
        private Vector3 bodyAt;
        private Vector2 lastPosition;
        /// <summary>True from the moment the motion can be trusted, i.e. after the first call.</summary>
        private bool started;
        /// <summary>The tilt on the model from the pose's turn. The limbs go with it, at rest or held.</summary>
        private Quaternion bodyTurn = Quaternion.identity;
        private const float StrideRate = 0.26f;
        public const float HeadRadiusPixels = 11;
        private static readonly Color StarColor = new Color(1, 0.95f, 0.55f), SwirlColor = new Color(0.66f, 0.88f, 0.96f);
        /// <summary>Staggered in time too, so they never lock step.</summary>
        private readonly float phase = UnityEngine.Random.value * Mathf.PI * 2;
        private Transform dizzy;
        private readonly List<(MeshRenderer, Color)> dizzyRenderers = new List<(MeshRenderer, Color)>();

        /// <summary>Above the tallest part showing, not above the head.</summary>
        public Vector3 Top
        {
            get
            {
                // Keeps the head's x and z, so a label placed here stays over the head even when a
                // taller part is off to one side.
                var at = head != null ? head.Transform.position : Root.transform.position;
                float top = at.y;
                foreach (var p in parts)
                    if (p.Shown && p.Renderer.gameObject.activeInHierarchy) top = Mathf.Max(top, p.Renderer.bounds.max.y);
                return new Vector3(at.x, top, at.z);
            }
        }

        public float Waddle { get; private set; }
        /// <summary>Phase of the march, in radians. Anything that should bob in time reads it.</summary>
        public float Stride { get; private set; }

        /// <summary>
        /// Model's local scale times Root's world scale times the model's own head radius. With
        /// units chosen in Apply, this comes to HeadRadiusPixels times the fighter's size
        /// multipliers times 0.01.
        /// </summary>
        public float HeadRadiusWorld =>
            scaler.localScale.y * Root.transform.lossyScale.y * model.Radius;

        /// <summary>Where the head is now, in world space.</summary>
        public Vector3 HeadCentre => head != null ? head.Transform.position : Root.transform.position + Vector3.up * 1.25f * HeadRadiusWorld;

        public FighterRig(Model3D model, Material material, Material fadedMaterial,
            Mesh effectMesh, Transform parent, string label)
        {
            this.model = model;
            this.material = material;
            this.fadedMaterial = fadedMaterial;
            this.effectMesh = effectMesh;
            Root = new GameObject(label);
            Root.transform.SetParent(parent, false);
            body = new GameObject("Body").transform;
            body.SetParent(Root.transform, false);
            scaler = new GameObject("Model").transform;
            scaler.SetParent(body, false);

            var byName = new Dictionary<string, PartView>();
            var made = new List<PartView>();
            foreach (var p in model.Parts)
            {
                var o = new GameObject(p.Name);
                o.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                var r = o.AddComponent<MeshRenderer>();
                // One material per submesh, one colour written for each.
                var solid = new Material[p.Colors.Length];
                var faded = new Material[p.Colors.Length];
                for (int i = 0; i < solid.Length; i++) { solid[i] = material; faded[i] = fadedMaterial; }
                r.sharedMaterials = solid;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                var view = new PartView
                {
                    Part = p,
                    Transform = o.transform,
                    Renderer = r,
                    Solid = solid,
                    Faded = faded,
                    Side = Mathf.Sign(p.Pivot.x),
                    Shown = !p.Hidden,
                };
                o.SetActive(view.Shown);
                byName[p.Name] = view;
                made.Add(view);
            }

            // Parent after creating, so a part can name one that comes later in the file.
            foreach (var v in made)
            {
                // A part naming itself, or naming a part that does not exist, hangs from the Model
                // node instead. A missing name never throws.
                bool leaf = v.Part.Parent != null && v.Part.Parent != v.Part.Name && byName.ContainsKey(v.Part.Parent);
                var up = leaf ? byName[v.Part.Parent] : null;
                v.Transform.SetParent(leaf ? up.Transform : scaler, false);
                // Pivots are given in model space, so a child's local rest position is its pivot
                // minus its parent's. A pivot of (0.5, 1, 0) under a parent at (0.3, 1, 0) rests
                // at (0.2, 0, 0).
                v.Rest = v.Part.Pivot - (leaf ? up.Part.Pivot : Vector3.zero);
                v.At = v.Rest;
                v.Transform.localPosition = v.Rest;
            }
            parts = made.ToArray();
            byName.TryGetValue("Head", out head);
            byName.TryGetValue("HandL", out handLeft);
            byName.TryGetValue("HandR", out handRight);

            // Without a head, a point 1.25 model units up is used as the scaling centre.
            headCentre = head != null ? head.Part.Pivot : new Vector3(0, 1.25f, 0);
            // The hand with the longer reach is the weapon hand.
            bool left = handRight != null && (handLeft == null || handRight.Part.Reach > handLeft.Part.Reach);
            weaponHand = left ? handRight : handLeft;
            otherHand = left ? handLeft : handRight;
        }

        /// <param name="rotation">Radians, gameplay's own convention. Converted here.</param>
        /// <param name="ticks">Frames elapsed since the last call.</param>
        /// <param name="flatOrder">Sorting order for the parts while they are faded.</param>
        public void Apply(
            CyleMex.Model.Fighter f, Vector2 at, float rotation, float ticks,
            Color sightTint, LookHints look, float damageRed, int flatOrder)
        {
            ticks = Mathf.Max(0, ticks);
            clock += ticks;
            bool first = !started;
            if (first) { started = true; lastPosition = at; }
            float speed = (at - lastPosition).magnitude;
            lastPosition = at;
            // A jump of 200 or more in one call is taken as a teleport and leaves run unchanged.
            // Zero ticks also skips the blend, which would otherwise divide by zero.
            if (ticks > 0 && speed < 200)
                run = Mathf.Lerp(run, Mathf.Clamp01(speed / ticks / 5), 1 - Mathf.Pow(0.8f, ticks));

            var poses = model.Poses;
            var row = poses?.GetRow(f.FrameRow);
            var pose = row?.Get(f.FrameCol);
            // A stun row of 0 means the fighter has none. Within the stun row, a pose can still
            // opt out through its Stun flag.
            bool stunned = f.Def.StunRow > 0 && f.FrameRow == f.Def.StunRow && (pose == null || pose.Stun);
            stun = Mathf.MoveTowards(stun, stunned ? 1 : 0, 0.1f * ticks);
            glide = Mathf.MoveTowards(glide, row != null && row.Glide ? 1 : 0, 0.1f * ticks);
            // How far to catch up this call, from the row's ease, the model's, or a default.
            float k = first ? 1 : 1 - Mathf.Pow(1 - (row != null ? row.Ease : poses != null ? poses.Ease : 0.5f), ticks);

            // A stand-in model has no poses, so wind-up and swing are shown by reach.
            push = poses == null ? Mathf.Lerp(push, StandInPush(f, stunned), 1 - Mathf.Pow(0.6f, ticks)) : 0;
            // Scale that maps the model's head radius to HeadRadiusPixels times the fighter's
            // size, at 100 pixels per world unit. Model.Radius must not be 0.
            float units = HeadRadiusPixels * f.FinalSizeMultiplier * f.VisualScale * 0.01f / model.Radius;

            Root.transform.position = Space3D.ToWorld(at, 0);
            Root.transform.rotation = Quaternion.Euler(0, Space3D.Yaw(rotation), 0);

            float stride = clock * StrideRate + phase;
            // Waddle is damped by stun and by glide rows, so gliding or stunned fighters do not
            // march.
            float waddle = run * (1 - stun) * (1 - glide);
            Waddle = waddle;
            Stride = stride;
            PoseBody(pose?.Body, row != null ? row.Spin : 0, ticks, k, units, waddle, stride);

            // Faded materials once the body's colour turns translucent.
            Fade(CyleMex.Presentation.EntityLook.Body(f, sightTint, look, 0).a < 0.99f, flatOrder);

            foreach (var p in parts)
            {
                // The pose can place any part, whatever the model says about it.
                FighterPoses.PartPose want = null;
                pose?.Parts.TryGetValue(p.Part.Name, out want);
                // When the pose has no entry for a part, or gives no position, the part eases back
                // to its rest position, identity turn and unit scale.
                p.At = Vector3.Lerp(p.At, want != null && want.HasAt ? want.At : p.Rest, k);
                p.Turn = Quaternion.Slerp(p.Turn, want != null ? want.Turn : Quaternion.identity, k);
                p.Scale = Mathf.Lerp(p.Scale, want != null ? want.Scale : 1, k);

                var motion = Vector3.zero;
                var gesture = Quaternion.identity;

                if (p == head)
                {
                    // A gentle bob, lowered while stunned.
                    motion.y = 0.05f * Mathf.Sin(clock * 0.07f + phase)
                        - 0.1f * stun;
                    float waddleSway = 9 * waddle * Mathf.Sin(2 * stride + 0.6f);
                    // Leans forward with the run, nods with the waddle, rolls while stunned or walking.
                    gesture = Quaternion.Euler(10 * run + waddleSway, 0,
                        14 * stun * Mathf.Sin(clock * 0.35f) - 14 * waddle * Mathf.Sin(stride - 1.1f));
                }
                else if (p == handLeft || p == handRight)
                {
                    bool overPose = want != null && want.HasAt;
                    // The weapon hand takes most of the push.
                    float lead = p == weaponHand ? 0.6f * push : 0.15f * push;
                    // No flailing over a pose's own hands.
                    float flail = overPose ? 0 : waddle;
                    motion = HandMotion(p.Side, stride, overPose, lead, flail);
                    gesture = Quaternion.Euler(-25 * lead, 0,
                        20 * stun * p.Side + 30 * flail * p.Side * Mathf.Sin(2 * stride + p.Side));
                }

                p.Transform.localPosition = p.At + motion;
                p.Transform.localRotation = gesture * p.Turn;
                p.Transform.localScale = Vector3.one * p.Scale;

                // Visibility is decided after the transform is written. A hidden part still tracks
                // the pose, so it does not jump when shown again.
                bool shown = pose != null ? pose.Shows(p.Part.Name, p.Part.Hidden) : !p.Part.Hidden;
                if (shown != p.Shown)
                {
                    p.Shown = shown;
                    p.Transform.gameObject.SetActive(shown);
                }
                if (shown) Paint(p, pose, f, sightTint, look, damageRed);
            }

            PoseDizzy(f, sightTint, look);
        }

        private void Fade(bool faint, int flatOrder)
        {
            // Swapping materials is done only on change. Sorting order is reapplied every call
            // while faded, because flatOrder may change.
            if (faint != faded)
            {
                faded = faint;
                foreach (var p in parts) p.Renderer.sharedMaterials = faint ? p.Faded : p.Solid;
                foreach (var (r, _) in dizzyRenderers) r.sharedMaterial = faint ? fadedMaterial : material;
            }
            if (!faint) return;
            foreach (var p in parts) p.Renderer.sortingOrder = flatOrder;
            foreach (var (r, _) in dizzyRenderers) r.sortingOrder = flatOrder;
        }

        /// <summary>The pose's offset, turn and free spin, moved toward the values given, with the
        /// march laid over them on the Body node and the model scaled about the head.</summary>
        private void PoseBody(FighterPoses.PartPose pose, float spinRate, float ticks, float k, float units,
            float waddle, float stride)
        {
            bodyAt = Vector3.Lerp(bodyAt, pose != null && pose.HasAt ? pose.At : Vector3.zero, k);
            bodyTurn = Quaternion.Slerp(bodyTurn, pose != null ? pose.Turn : Quaternion.identity, k);
            // Spin only accumulates while the row spins. Afterwards it eases to the nearest full
            // turn and then resets to 0, so it never grows without bound. For example, 710 settles
            // toward 720 and becomes 0 once within half a degree.
            if (spinRate != 0) spin += spinRate * ticks;
            else
            {
                float turn = Mathf.Round(spin / 360) * 360;
                spin = Mathf.Lerp(spin, turn, k);
                if (Mathf.Abs(spin - turn) < 0.5f) spin = 0;
            }
            scaler.localScale = Vector3.one * units;
            // Offsets the model by the head centre, and Body adds it back below, so the Body
            // node's rotation and squash pivot about the head.
            scaler.localPosition = -headCentre * units;

            // The march: a sideways sway and a bounce, a yaw and roll swing, and a squash that keeps the volume.
            float sway = Mathf.Sin(stride);
            var walk = new Vector3(0.13f * sway, 0.22f * Mathf.Abs(sway), 0) * waddle;
            var walkTurn = Quaternion.Euler(0, HeadRadiusPixels * waddle * Mathf.Cos(stride), 16 * waddle * sway);
            // Tall is 1 over the square root of flat, so the x·y·z product stays 1. For example,
            // flat 0.87 gives tall of about 1.072.
            float walkFlat = 1 - 0.13f * waddle * Mathf.Cos(2 * stride), walkTall = 1 / Mathf.Sqrt(walkFlat);

            body.localPosition = (headCentre + bodyAt + walk) * units;
            body.localRotation = Quaternion.Euler(0, spin, 0) * bodyTurn * walkTurn;
            body.localScale = new Vector3(walkTall, walkFlat, walkTall);
        }

        /// <summary>
        /// A hand's offset from where it rests: stun droop, idle breath, the flail of the walk,
        /// the arm swing when not held by the pose, and the push forward.
        /// </summary>
        private Vector3 HandMotion(float side, float stride, bool held, float lead, float flail)
        {
            return new Vector3(0.15f * stun * side + 0.16f * flail * side * Mathf.Abs(Mathf.Sin(1.3f * stride + side)),
                0.07f * Mathf.Sin(clock * 0.07f + phase + 1.3f + side) - 0.35f * stun
                    + 0.1f * lead + 0.24f * flail * Mathf.Sin(2 * stride + 1.7f * side),
                (held ? 0 : 0.45f * run * Mathf.Sin(stride + (side > 0 ? Mathf.PI : 0))) + lead);
        }

        /// <summary>Reach of the working arm with no pose to say: a swing over the frames of the row.</summary>
        private static float StandInPush(CyleMex.Model.Fighter f, bool stunned)
        {
            if (f.FrameRow == 0 || stunned) return 0;
            int columns = f.Def.Sprite?.Columns ?? 1;
            // Push follows a sine arch over the row. With 5 columns, column 2 gives phase 0.5 and
            // push 1, while the first and last columns give 0.5. A single column returns the end
            // of the arch, 0.5.
            float phase = columns > 1 ? Mathf.Clamp01(f.FrameCol / (float)(columns - 1)) : 1;
            return 0.5f + 0.5f * Mathf.Sin(phase * Mathf.PI);
        }

        /// <summary>The part's colours, swapped where the pose names them, through the fighter's look.</summary>
        private void Paint(PartView part, FighterPoses.Pose pose, CyleMex.Model.Fighter f, Color sightTint, LookHints look, float damageRed)
        {
            var labels = part.Part.Labels;
            var cuts = part.Part.Colors;
            for (int i = 0; i < cuts.Length; i++)
            {
                var original = cuts[i];
                // Labels must be as long as Colors, since both are indexed by submesh.
                if (pose != null && pose.Colors.Count > 0 && pose.Colors.TryGetValue(labels[i], out var swap)) original = swap;
                var c = CyleMex.Presentation.EntityLook.Body(f, sightTint, look, damageRed, original);
                // Solid materials are kept opaque whatever the look's alpha is.
                if (!faded) c.a = 1;
                block.SetColor(ColorId, c);
                // The submesh index gives each material slot its own colour while they share one
                // material.
                part.Renderer.SetPropertyBlock(block, i);
            }
        }

        /// <summary>Stars and swirls circling over the head while he is stunned.</summary>
        private void PoseDizzy(CyleMex.Model.Fighter f, Color sightTint, LookHints look)
        {
            if (head == null || effectMesh == null) return;
            bool shown = stun > 0.01f && head.Shown;
            // Built lazily on the first stunned call, then only toggled afterwards. Renderers are
            // created once and kept.
            if (dizzy == null)
            {
                if (!shown) return;
                dizzy = new GameObject("Dizzy").transform;
                dizzy.SetParent(head.Transform, false);
                // Nine items evenly spaced in a ring, with every third one a star, so three stars
                // and six swirls.
                for (int i = 0; i < 9; i++)
                {
                    bool star = i % 3 == 0;
                    float angle = i * Mathf.PI * 2 / 9;
                    var o = new GameObject(star ? "Star" : "Swirl");
                    o.transform.SetParent(dizzy, false);
                    o.transform.localPosition = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (star ? 0.62f : 0.72f);
                    o.transform.localScale = star ? new Vector3(0.2f, 0.12f, 0.2f) : Vector3.one * 0.08f;
                    o.AddComponent<MeshFilter>().sharedMesh = effectMesh;
                    var r = o.AddComponent<MeshRenderer>();
                    r.sharedMaterial = faded ? fadedMaterial : material;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    dizzyRenderers.Add((r, star ? StarColor : SwirlColor));
                }
            }
            if (dizzy.gameObject.activeSelf != shown) dizzy.gameObject.SetActive(shown);
            if (!shown) return;

            dizzy.localPosition = new Vector3(0, 1.35f + 0.05f * Mathf.Sin(clock * 0.2f), 0);
            dizzy.localRotation = Quaternion.Euler(0, clock * 6, 0);
            // The ring scales with stun, so it grows in and shrinks out as stun eases.
            dizzy.localScale = Vector3.one * stun;
            foreach (var (r, tint) in dizzyRenderers)
            {
                var c = CyleMex.Presentation.EntityLook.Body(f, sightTint, look, 0, tint);
                if (!faded) c.a = 1;
                block.SetColor(ColorId, c);
                r.SetPropertyBlock(block);
            }
        }
    }
}
