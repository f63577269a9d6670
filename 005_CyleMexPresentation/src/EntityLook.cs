using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using CyleMex.Model;
using UnityEngine;

namespace CyleMex.Presentation
{
    /// <summary>
    /// What the views share about what an entity looks like that is decided in the simulation:
    /// the colour it is drawn with, and the shadow and muzzle hints it may carry. The 2D labels
    /// and the 3D scene show the same team colour and read the same sight tint.
    /// </summary>
    public static class EntityLook
    {
        /// <summary>As the full recipe, with a plain white material.</summary>
        public static Color Body(Entity e, Color sightTint, LookHints hints, float damageRed)
        {
            return Body(e, sightTint, hints, damageRed, Color.white);
        }

        /// <summary>
        /// The whole recipe — sight × scripted team colour × hint tint × material × status
        /// darkening × hit flash × death fade — where the 2D view and the voxel module both
        /// resolve it. <paramref name="damageRed"/> is the fighter damage flash the caller
        /// holds (a view-owned timer, heal-blind and clock-agnostic on purpose);
        /// <paramref name="material"/> is the grain's multiplicative shade.
        /// </summary>
        public static Color Body(Entity e, Color sightTint, LookHints hints, float damageRed,
            Color material)
        {
            // Team colour replaces the hint colour, not multiplies it, when the hint asks for it.
            Color color = sightTint
                * (hints.TeamColor ? TeamColors.Label(e.Team) : hints.Color)
                * e.Tint * material;
            if (e is Fighter)
            {
                // A hit turns it red, and so does a status that tints it, whichever is stronger.
                float red = Mathf.Max(damageRed, e.TintRed);
                // Lerping towards red with the colour's own alpha keeps the flash from changing
                // opacity.
                color = Color.Lerp(color, new Color(1f, 0f, 0f, color.a), red);
            }
            else if (e.TintRed > 0f)
            {
                // Any other body a status tints.
                color = Color.Lerp(color, new Color(1f, 0f, 0f, color.a), e.TintRed);
            }
            // Alpha is applied last, so neither the flash nor the status tint can undo a fade or a
            // hidden hint.
            color.a *= hints.Alpha * e.VisualAlpha;
            return color;
        }
    }

    /// <summary>
    /// The few visual hints content may attach to a spell, read from a JSON object and
    /// otherwise ignored. The mechanics never look at these.
    /// </summary>
    public sealed class LookHints
    {
        public Color Color = Color.white;
        public float Alpha = 1f;
        public Vector2 Scale = Vector2.one;
        public string ShapeSprite;
        public bool TeamColor;
        public bool Hidden;
        /// <summary>The drawing layer content asks for, if any.</summary>
        public float? Layer;
        public float ShadowScale;
        /// <summary>How far above ground a carried object is drawn, in pixels.</summary>
        public float RidesOver;
        /// <summary>Which of the hook's columns the carried object is anchored at.</summary>
        public int RideColumn;
        /// <summary>
        /// A model (in the content mod's <c>Models3D</c> folder) for a view that draws real geometry
        /// — the voxel view when one is installed; the 2D view ignores it and draws the frame
        /// and cast art as authored.
        /// </summary>
        public string Model;

        public static LookHints Read(Dictionary<string, object> hints)
        {
            var look = new LookHints();
            // With no hints, every field keeps its default: white, fully opaque, unit scale.
            if (hints == null) return look;
            // Fewer than three components leave the colour white; a missing fourth component means
            // opaque.
            if (hints.TryGetValue("color", out object color) && color is JArray rgba && rgba.Count >= 3)
                look.Color = new Color((float)rgba[0], (float)rgba[1], (float)rgba[2],
                    rgba.Count > 3 ? (float)rgba[3] : 1f);
            if (hints.TryGetValue("alpha", out object alpha))
                look.Alpha = Convert.ToSingle(alpha);
            // Scale takes three forms: [x, y], [s] or a bare number. Anything that is not a number
            // throws in Convert.
            if (hints.TryGetValue("scale", out object scale))
            {
                if (scale is JArray s && s.Count >= 2)
                    look.Scale = new Vector2((float)s[0], (float)s[1]);
                else if (scale is JArray one && one.Count == 1)
                    look.Scale = Vector2.one * (float)one[0];
                else
                    look.Scale = Vector2.one * Convert.ToSingle(scale);
            }
            if (hints.TryGetValue("shapeSprite", out object shape))
                look.ShapeSprite = shape as string;
            if (hints.TryGetValue("layer", out object layer))
                look.Layer = Convert.ToSingle(layer);
            if (hints.TryGetValue("shadowScale", out object shadowScale))
                look.ShadowScale = Convert.ToSingle(shadowScale);
            if (hints.TryGetValue("hidden", out object hidden))
                look.Hidden = Convert.ToBoolean(hidden);
            if (hints.TryGetValue("teamColor", out object teamColor))
                look.TeamColor = Convert.ToBoolean(teamColor);
            if (hints.TryGetValue("ridesOver", out object ridesOver))
                look.RidesOver = Convert.ToSingle(ridesOver);
            if (hints.TryGetValue("rideColumn", out object rideColumn))
                look.RideColumn = Convert.ToInt32(rideColumn);
            // An empty model name is treated as no model, so Model stays null.
            if (hints.TryGetValue("model3d", out object model) && model is string name && name.Length > 0)
                look.Model = name;
            return look;
        }
    }
}
