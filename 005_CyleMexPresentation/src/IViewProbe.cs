using UnityEngine;
using M = CyleMex.Model;

namespace CyleMex.Presentation
{
    /// <summary>A question about what a view renders, asked of whatever presents the match, so a
    /// probe need not know which view is drawing.</summary>
    public interface IViewProbe
    {
        /// <summary>Is this part of the entity drawn at all, and at what alpha and heading?</summary>
        bool TryGetDrawn(M.Entity e, string part, out float alpha, out float heading);

        /// <summary>Whether the view draws the death ring.</summary>
        bool DrawsDeathRing { get; }
    }
}
