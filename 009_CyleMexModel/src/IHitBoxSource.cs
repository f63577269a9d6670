using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>
    /// A move's reactive hit shape behind a seam, for the same reason as IContactPolicy:
    /// the pure Model must not reference the content registry.
    /// </summary>
    public interface IHitBoxSource
    {
        /// <summary>The reach of the move's hit shape.</summary>
        float Reach { get; }

        /// <summary>Gets the hit shape for the target against the other entity, if any.</summary>
        bool TryGetHitBox(Entity target, Entity other, out HitShape hitBox);
    }
}
