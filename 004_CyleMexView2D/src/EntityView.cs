using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Presentation;
using UnityEngine;

namespace CyleMex.View2D
{
    /// <summary>
    /// Everything the player sees of one entity: body, shadow, status overlays, health bar,
    /// nameplate and lives, mount casts, rider hiding.
    /// </summary>
    public sealed class EntityView : MonoBehaviour
    {
        const float HealthBarLayer = 0.2f;
        const float ShadowLayer = 0.6f;
        const float ShadowAlpha = 0.25f;
        const float StealthShadowAlpha = 0.025f;

        Entity entity;

        SpriteRenderer body, shadow;

        /// <summary>Status overlays, keyed by their definition so each persists across syncs.</summary>
        readonly Dictionary<StatusDef, SpriteRenderer> overlays = new Dictionary<StatusDef, SpriteRenderer>();
        float overlayBob = 40f;
        bool overlayUp;

        SpriteRenderer healthBar;
        SpriteRenderer nameBox;
        TextMesh nameText, livesText, tickLabel;
        SpriteRenderer castBack, castFill;

        /// <summary>The pivot the body hangs from, turned and scaled while a fighter
        /// squashes; identity otherwise.</summary>
        Transform squashPivot;

        LookHints look;
        DamageFlash flash;
        HitSquash squash;

        /// <summary>Where this body is actually drawn, interpolated to the render moment.</summary>
        Vector2 drawPosition;

        /// <summary>The body's drawn angle in degrees, read back by <see cref="TryGetDrawn"/>.</summary>
        float bodyAngle;

        /// <summary>The interpolated rotation.</summary>
        float drawRotation;

        /// <summary>Which way this actor is moving, for status overlays that follow the
        /// movement rather than the body's facing.</summary>
        MotionHeading motion;

        /// <summary>The bound entity.</summary>
        public Entity Entity { get { return entity; } }

        /// <summary>Build the renderers. Collaborators and sprites are passed in, not reached for.</summary>
        public void Bind(Entity e, ViewContext ctx)
        {
            entity = e;
            name = e.ToString();
            look = LookHints.Read(e.Definition.ViewHints);

            var squashObject = new GameObject("Squash");
            squashPivot = squashObject.transform;
            squashPivot.SetParent(transform, false);

            body = NewRenderer("Body", squashPivot);

            if (e.Definition.Shadow)
            {
                shadow = NewRenderer("Shadow");
                shadow.sprite = ctx.Assets.Whole("Players/shadow", new Vector2(19f, 19f));
            }

            // Fighters alone get the bars.
            if (e is Fighter)
            {
                healthBar = NewRenderer("Health");
                nameBox = NewRenderer("NameBox");
                nameBox.sprite = ctx.Assets.Frame("DEBUG/white", 1, 1, 0, 0, Vector2.zero);
                nameText = NewText("Name", ctx.Assets.WorldFont, 18f, TextAnchor.UpperLeft);
                livesText = NewText("Lives", ctx.Assets.WorldFont, 14f, TextAnchor.UpperLeft);
                castBack = NewRenderer("MountCast");
                castBack.sprite = ctx.Assets.Frame("DEBUG/white", 1, 1);
                castFill = NewRenderer("MountCastFill");
                castFill.sprite = castBack.sprite;
            }
        }

        /// <summary>A renderer on a child of this object, or of <paramref name="parent"/> when given.</summary>
        SpriteRenderer NewRenderer(string label, Transform parent = null)
        {
            var go = new GameObject(label);
            go.transform.SetParent(parent != null ? parent : transform, false);
            return go.AddComponent<SpriteRenderer>();
        }

        /// <summary>
        /// A label as a <c>TextMesh</c>.
        /// </summary>
        /// <remarks>
        /// The font size is fixed at 64 and <paramref name="pixelHeight"/> is turned into the
        /// matching <c>characterSize</c>; the renderer uses the font's own material.
        /// </remarks>
        TextMesh NewText(string label, Font font, float pixelHeight, TextAnchor anchor)
        {
            const int size = 64;
            var go = new GameObject(label);
            go.transform.SetParent(transform, false);
            var tm = go.AddComponent<TextMesh>();
            tm.font = font;
            tm.fontSize = size;
            tm.fontStyle = FontStyle.Bold;
            tm.characterSize = pixelHeight * 10f / size;
            tm.anchor = anchor;
            go.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            return tm;
        }

        /// <summary>Refresh every part once from the model and from where each body is being drawn.</summary>
        public void Sync(ViewContext ctx)
        {
            Entity e = entity;
            ViewFrame rules = ctx.Frame;

            Color tint = default(Color);
            bool visible = rules.ShouldDraw(e, out tint);

            drawPosition = ctx.Interpolation.Position(e);
            Fighter rider;
            // A mounted entity is drawn at its rider's interpolated position, raised by the look's
            // RidesOver distance, so it stays with the rider rather than at its own position.
            if (rules.RidesOn(e, look, out rider)) drawPosition = ctx.Interpolation.Position(rider) - new Vector2(0f, look.RidesOver);

            // Stealth shadow trail: a hidden fighter still shows a faint shadow.
            bool stealthShadow = !visible && !look.Hidden && shadow != null && rules.SeesStealthShadow(e, drawPosition);

            SetActive(body, visible && !look.Hidden);
            if (shadow != null) SetActive(shadow, (visible || stealthShadow) && !look.Hidden);

            drawRotation = ctx.Interpolation.Rotation(e);
            // Motion is tracked from the drawn position rather than the model position, so
            // movement-following overlays turn with what is on screen.
            motion.Track(drawPosition, drawRotation, ctx.DeltaTicks);
            transform.position = SimSpace.ToWorld(drawPosition);

            EntityDef def = e.Definition;
            // The unit's layer: a look override first, then the definition's sprite
            // layer, then 0.5 for layerless sprites.
            float layer = look.Layer ?? (def.Sprite == null ? 0.5f : def.Sprite.Layer);

            if (visible && !look.Hidden)
            {
                DrawBody(e, ctx, def, layer, tint);
                if (shadow != null) DrawShadow(e);
            }
            else if (stealthShadow)
            {
                DrawShadow(e);
            }

            // Fighter extras run even when the fighter is invisible, so the flash and squash keep
            // stepping and the bars can be hidden or shown by the frame rules.
            var fighter = e as Fighter;
            if (fighter != null) DrawFighterExtras(fighter, ctx, visible);

            DrawOverlays(e, ctx, visible);
            DrawLabel(e, ctx, visible && !look.Hidden);
        }

        /// <remarks>
        /// A shape from the look hints is whole art stretched to the entity's width and
        /// length; any other body is a sheet frame scaled by the entity's size.
        /// </remarks>
        void DrawBody(Entity e, ViewContext ctx, EntityDef def, float layer, Color tint)
        {
            float extraScale = e.FinalSizeMultiplier * e.VisualScale;
            bool wholeShape = !string.IsNullOrEmpty(look.ShapeSprite);
            if (wholeShape)
            {
                body.sprite = ctx.Assets.Whole(look.ShapeSprite);
                if (body.sprite != null)
                {
                    Vector2 artSize = body.sprite.rect.size;
                    // Dividing by the art's pixel size makes the drawn size equal Width by Length
                    // in sim pixels; for example, 32 by 16 art with Width 64 and Length 16 scales
                    // by 2 and 1.
                    body.transform.localScale = new Vector3(e.Width / artSize.x, e.Length / artSize.y, 1f);
                }
                // Whole shapes get no sprite spin and no π/2 offset, unlike sheet frames, so their
                // art is expected to point along the sim's zero angle.
                Turn(-drawRotation * Rad2Deg, e);
            }
            else
            {
                body.sprite = ctx.Assets.Frame(def.Sprite, e.FrameCol, e.FrameRow);
                body.transform.localScale = new Vector3(extraScale * look.Scale.x, extraScale * look.Scale.y, 1f);
                Turn(SimSpace.SpriteAngle(drawRotation, e.SpriteSpin), e);
            }
            var c = EntityLook.Body(e, tint, look, flash.Red);
            // Shape overlays are helper art, drawn fainter than bodies.
            if (wholeShape) c.a *= 0.7f;
            body.color = c;
            body.sortingOrder = SimSpace.SortingOrder(layer, e.Id);
        }

        /// <summary>
        /// Orient the body. While a fighter squashes, the pivot turns to the squash axis and
        /// takes the squash scale, and the body turns by the rest, so the net turn is
        /// <paramref name="angle"/>.
        /// </summary>
        void Turn(float angle, Entity e)
        {
            // The requested angle is kept separately because, while squashing, the body's own
            // local rotation holds only the remainder after the pivot's turn.
            bodyAngle = angle;
            if (e is Fighter && squash.Active)
            {
                float axis = -squash.Axis * Rad2Deg;
                squashPivot.localRotation = Quaternion.Euler(0f, 0f, axis);
                squashPivot.localScale = new Vector3(squash.Along, squash.Across, 1f);
                // The pivot applies the squash scale along its own axis, so the body must turn by
                // angle minus axis for the total to remain angle.
                body.transform.localRotation = Quaternion.Euler(0f, 0f, angle - axis);
            }
            else
            {
                // Resetting the pivot every frame keeps a finished squash from leaving a stale
                // turn or scale behind.
                squashPivot.localRotation = Quaternion.identity;
                squashPivot.localScale = Vector3.one;
                body.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            }
        }

        /// <summary>Kick a hit squash for <paramref name="strength"/>, stretching along
        /// <paramref name="direction"/>.</summary>
        public void Squash(Vector2 direction, float strength)
        {
            squash.Kick(direction, strength);
        }

        const float Rad2Deg = 57.29578f;
        const float Deg2Rad = 0.017453292f;

        void DrawShadow(Entity e)
        {
            // The shadow's offset follows the body's facing; both angles are wrapped first.
            float facing = SimMath.WrapAngle(drawRotation - (float)(System.Math.PI / 2) + e.SpriteSpin);
            float azimuth = SimMath.WrapAngle(facing + (float)(System.Math.PI / 2));
            // Offsets shrink as the wrapped angles move away from zero, so the shadow shifts with
            // facing; at facing 0 and azimuth 0 the offset is about (6.28, 24) before size
            // scaling.
            var offset = new Vector2((float)(2 * System.Math.PI) - Mathf.Abs(azimuth) * 4f, 24f - Mathf.Abs(facing) * 3f);
            // A size multiplier of 1.333 gives an unscaled offset; 2.666 doubles it.
            shadow.transform.position = SimSpace.ToWorld(drawPosition + offset * (e.FinalSizeMultiplier / 1.333f));

            Vector2 scale = e is Fighter
                ? new Vector2(1.1f, 0.9f) * (e.FinalSizeMultiplier / 1.333f)
                : (look.ShadowScale > 0 ? Vector2.one * look.ShadowScale : Vector2.one * Mathf.Max(0.3f, e.FinalSizeMultiplier - 0.4f));
            shadow.transform.localScale = new Vector3(scale.x, scale.y, 1f);

            // A hidden fighter's shadow is fainter.
            float alpha = e is Fighter && !e.IsVisible ? StealthShadowAlpha : ShadowAlpha;
            shadow.color = new Color(1f, 1f, 1f, alpha * e.VisualAlpha);
            // Underneath bodies, rides with them.
            shadow.sortingOrder = SimSpace.SortingOrder(ShadowLayer, e.Id);
        }

        void DrawFighterExtras(Fighter f, ViewContext ctx, bool visible)
        {
            // Advance the damage flash and the hit squash.
            flash.Step(f, ctx.DeltaTicks);
            squash.Step(ctx.DeltaTicks);

            float flashRed = flash.Red;

            // The health bar's switch also gates the name and lives, so no nameplate part shows
            // without it.
            bool healthOn = ctx.Frame.ShowsNameplate(f, visible);
            SetActive(healthBar, healthOn);
            if (healthOn)
            {
                healthBar.sprite = ctx.Assets.Frame("UI/actorHealth/healthBars", 47, 10, 0, (int)f.Team);
                healthBar.transform.position = SimSpace.ToWorld(drawPosition + new Vector2(-0.5f, -25f));
                // Health outside 0 to 1 is clamped, so overkill never flips the bar and overheal
                // never widens it.
                healthBar.transform.localScale = new Vector3(Mathf.Clamp01(f.HealthPercent), 1f, 1f);
                // The bar brightens while the damage flash is strong: 1 above 0.8, 0.95 for any
                // flash, 0.85 at rest.
                healthBar.color = new Color(1f, 1f, 1f, flashRed > 0.8f ? 1f : flashRed > 0 ? 0.95f : 0.85f);
                healthBar.sortingOrder = SimSpace.SortingOrder(HealthBarLayer, f.Id);
            }

            bool nameOn = healthOn && f.ShowName;
            SetActive(nameText, nameOn);
            SetActive(nameBox, nameOn);
            if (nameOn)
            {
                nameText.text = f.Name;
                nameText.color = TeamColors.Label(f.Team);
                Vector2 size = TextSize(nameText);
                // The text is moved left by half its measured width, centring it even though the
                // anchor is upper left.
                Vector2 nameBase = drawPosition + new Vector2(-size.x / 2, -60);
                nameText.transform.position = SimSpace.ToWorld(nameBase);
                nameText.GetComponent<MeshRenderer>().sortingOrder = SimSpace.SortingOrder(0.19f, f.Id);
                nameBox.transform.position = SimSpace.ToWorld(nameBase + new Vector2(-1, 0));
                // The name box sprite is one pixel with a zero pivot, so its scale is its size in
                // pixels; it is 2 wider than the text to pad one pixel each side.
                nameBox.transform.localScale = new Vector3(size.x + 2, size.y, 1f);
                nameBox.color = new Color(0f, 0f, 0f, 0.35f);
                // Layers 0.19 and 0.195 put the text just in front of its backing box, since a
                // smaller layer draws in front.
                nameBox.sortingOrder = SimSpace.SortingOrder(0.195f, f.Id);
            }

            bool livesOn = healthOn && f.ShowLives;
            SetActive(livesText, livesOn);
            if (livesOn)
            {
                livesText.text = f.Lives.ToString();
                livesText.color = new Color(1f, 1f, 1f, 0.75f);
                livesText.transform.position = SimSpace.ToWorld(drawPosition + new Vector2(-40f, -35f));
                livesText.GetComponent<MeshRenderer>().sortingOrder = SimSpace.SortingOrder(0.19f, f.Id);
            }

            // Mount cast bar: a back with a fill that sweeps across as the cast completes.
            float castProgress = 0f;
            bool castOn = ctx.Frame.ShowsMountCast(f, visible, out castProgress);
            SetActive(castBack, castOn);
            // The fill is hidden at zero progress, because a zero-width scale would still leave a
            // degenerate renderer.
            SetActive(castFill, castOn && castProgress > 0f);
            if (castOn)
            {
                // The bar floats above the nameplate or health bar, wherever the label row is.
                float labelOffset = nameOn ? 60f : healthOn ? 30f : 25f;
                // The 4 and 3 clear the label row and half the 8 tall back; with a name shown, the
                // centre sits 67 above the body.
                Vector2 barCenter = drawPosition + new Vector2(0f, -(labelOffset + 4f + 3f));
                castBack.transform.position = SimSpace.ToWorld(barCenter);
                castBack.transform.localScale = new Vector3(46f, 8f, 1f);
                castBack.color = CastBarLook.Back;
                castBack.sortingOrder = SimSpace.SortingOrder(0.18f, f.Id);

                float fillWidth = 44f * castProgress;
                // The fill is shifted left by half its shortfall, so it grows from the back's left
                // inner edge; at progress 0.5 it is 22 wide, centred 11 left.
                castFill.transform.position = SimSpace.ToWorld(barCenter + new Vector2((fillWidth - 44f) / 2f, 0f));
                castFill.transform.localScale = new Vector3(fillWidth, 6f, 1f);
                castFill.color = ctx.Frame.CastFill(f);
                castFill.sortingOrder = SimSpace.SortingOrder(0.175f, f.Id);
            }
        }

        static Vector2 TextSize(TextMesh tm)
        {
            Vector3 bounds = tm.GetComponent<MeshRenderer>().bounds.size;
            // Each side is at least 8, so empty text still sizes a visible box.
            return new Vector2(Mathf.Max(8f, bounds.x), Mathf.Max(8f, bounds.y));
        }

        void DrawOverlays(Entity e, ViewContext ctx, bool visible)
        {
            // Shared bob phase for the overlays that float above the body.
            if (overlayUp) { overlayBob += ctx.DeltaTicks; if (overlayBob > 50f) overlayUp = false; }
            else { overlayBob -= ctx.DeltaTicks; if (overlayBob < 30f) overlayUp = true; }

            // All overlays are switched off first, so statuses that expired or were removed since
            // the last sync disappear, while their renderers are kept for reuse.
            foreach (var kv in overlays) kv.Value.enabled = false;
            if (!ctx.Frame.ShowsStatusOverlays(visible)) return;

            foreach (var st in e.Statuses)
            {
                if (st.Expired || st.Def.Overlay == null) continue;
                SpriteRenderer r;
                // One renderer exists per status definition, so two live statuses with the same
                // definition share and overwrite one overlay.
                if (!overlays.TryGetValue(st.Def, out r))
                {
                    r = NewRenderer("Status_" + st.Def.Id);
                    overlays[st.Def] = r;
                }
                r.enabled = true;
                r.sprite = ctx.Assets.Frame(st.Def.Overlay, 0, 0);
                // A body-wearing overlay follows the body's rotation (or its movement),
                // scaled like it; any other one bobs above the body.
                if (st.Def.OverlayOnBody)
                {
                    float extra = st.Def.OverlayScale * e.FinalSizeMultiplier * e.VisualScale;
                    r.transform.position = SimSpace.ToWorld(drawPosition);
                    r.transform.localRotation = Quaternion.Euler(0f,
                        0f, st.Def.OverlayFollowsMovement ? SimSpace.SpriteAngle(motion.Heading) : SimSpace.SpriteAngle(drawRotation, e.SpriteSpin));
                    r.transform.localScale = new Vector3(extra, extra, 1f);
                }
                else
                {
                    r.transform.position = SimSpace.ToWorld(drawPosition + new Vector2(0f, -overlayBob));
                    r.transform.localRotation = Quaternion.identity;
                    r.transform.localScale = new Vector3(st.Def.OverlayScale, st.Def.OverlayScale, 1f);
                }
                r.color = new Color(1f, 1f, 1f, st.Def.OverlayAlpha);
                r.sortingOrder = SimSpace.SortingOrder(st.Def.Overlay.Layer, e.Id);
            }
        }

        void DrawLabel(Entity e, ViewContext ctx, bool visible)
        {
            if (!visible || string.IsNullOrEmpty(e.TickLabel))
            {
                if (tickLabel != null) SetActive(tickLabel, false);
                return;
            }
            if (tickLabel == null)
                tickLabel = NewText("Label", ctx.Assets.WorldFont, 16f, TextAnchor.LowerCenter);
            SetActive(tickLabel, true);
            tickLabel.text = e.TickLabel;
            tickLabel.color = e.TickLabelColor;
            tickLabel.transform.position = SimSpace.ToWorld(drawPosition + new Vector2(0f, -30f * e.FinalSizeMultiplier));
            tickLabel.GetComponent<MeshRenderer>().sortingOrder = SimSpace.SortingOrder(0.15f, e.Id);
        }

        /// <summary>
        /// The drawn state of the named part. Parts: "body", "shadow", "squash",
        /// "status:" plus a status id.
        /// </summary>
        public bool TryGetDrawn(string part, out float alpha, out float heading)
        {
            alpha = heading = 0;
            if (part == "squash")
            {
                // The squash is reported only while the body is actually shown, so a hidden
                // fighter's squash counts as not drawn.
                if (!squash.Active || !body.gameObject.activeInHierarchy) return false;
                alpha = squash.Amount;
                heading = squash.Axis;
                return true;
            }
            SpriteRenderer r = null;
            bool movementBound = false;
            if (part == "body") r = body;
            else if (part == "shadow") r = shadow;
            else if (part != null && part.StartsWith("status:"))
            {
                // Seven is the length of the "status:" prefix.
                string id = part.Substring(7);
                foreach (var kv in overlays)
                {
                    // If two definitions share an id, the last one in dictionary order wins.
                    if (kv.Key.Id != id) continue;
                    r = kv.Value;
                    movementBound = kv.Key.OverlayOnBody && kv.Key.OverlayFollowsMovement;
                }
            }
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) return false;
            alpha = r.color.a;
            // The drawn angle turned back into the sim's radians; a movement-bound
            // overlay carries no sprite spin.
            float screen = r == body ? bodyAngle : r.transform.localEulerAngles.z;
            // This inverts SpriteAngle: degrees back to radians, the sign undone, π/2 added back
            // and the spin removed. A whole shape body only had its sign flipped, so that alone is undone.
            bool wholeShapeBody = r == body && !string.IsNullOrEmpty(look.ShapeSprite);
            heading = SimMath.WrapAngle(wholeShapeBody ? -screen * Deg2Rad : (float)(System.Math.PI / 2) - screen * Deg2Rad - (movementBound ? 0f : entity.SpriteSpin));
            return true;
        }

        static void SetActive(Component c, bool active)
        {
            // The flag is checked first, so an unchanged state never calls SetActive.
            if (c != null && c.gameObject.activeSelf != active) c.gameObject.SetActive(active);
        }
    }
}
