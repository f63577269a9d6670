using System;
using M = CyleMex.Model;
using P = CyleMex.Scripting;
using UnityEngine;

namespace CyleMex.Presentation
{
    /// <summary>
    /// One side's view of a match. Only this boundary talks to Time; the simulation confines itself to tick counts.
    /// </summary>
    public interface IMatchView : IWorldPointer, IDisposable
    {
        /// <summary>Build this presenter's scene, rooted at <paramref name="parent"/>.</summary>
        void Init(ViewServices services, UnityEngine.Transform parent);

        /// <summary>The content database the view draws from. Settable after Init; the next presented frame
        /// reads the new one.</summary>
        P.ContentDatabase Content { set; }

        /// <summary>Draw an arena's representative shape before any match has produced a world.</summary>
        void ShowArena(P.ArenaJson arena);

        /// <summary>Hold a cleared scene, on the given backdrop, until the first match exists.</summary>
        void ShowIdle(UnityEngine.Color backdrop);

        /// <summary>Draw one frame. The ViewFrame carries everything a view shows this frame in the sim's own units.</summary>
        void Present(ViewFrame frame);

        /// <summary>Spawn a one-shot effect the simulation just emitted.</summary>
        void Handle(M.SimEvent e);

        /// <summary>Drop the persistent effects.</summary>
        void ClearPersistentEffects();

        /// <summary>Put the camera on <paramref name="sim"/> at once.</summary>
        void SnapCamera(UnityEngine.Vector2 sim);

        /// <summary>Whether the camera is centred.</summary>
        bool CenteredCamera { get; set; }
    }
}
