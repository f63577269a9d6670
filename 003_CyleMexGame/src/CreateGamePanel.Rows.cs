using UnityEngine;

namespace CyleMex.Game
{
    public sealed partial class CreateGamePanel
    {
        /// <summary>The form's row of that name ("Setting_hill_points", "MountSpeed"); null when the
        /// form shows no such row.</summary>
        public RectTransform GetRow(string name) => body == null ? null : body.Find(name) as RectTransform;
    }
}
