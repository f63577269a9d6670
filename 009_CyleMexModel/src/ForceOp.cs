using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>
    /// One track operation staged for replay.
    /// </summary>
    public struct ForceOp
    {
        /// <summary>
        /// Which of the five operations this entry replays; the other fields apply per kind.
        /// </summary>
        public ForceOpKind Kind;

        /// <summary>The local frame this operation applied in.</summary>
        public int Update;

        /// <summary>The phase within that frame.</summary>
        public int Phase;

        /// <summary>The track the operation names.</summary>
        public int Track;

        /// <summary>The force direction.</summary>
        public Vector2 Direction;

        /// <summary>
        /// Speed and Decay apply to the force named by Track; how Decay scales speed is not defined
        /// here.
        /// </summary>
        public float Speed;

        public float Decay;

        /// <summary>Age: the track steps elapsed.</summary>
        public int N;
    }

    /// <summary>
    /// The track operation kinds.
    /// </summary>
    public enum ForceOpKind : byte
    {
        /// <summary>
        /// Order matters on replay: ops are keyed by Update then Phase.
        /// </summary>
        Add,
        Clear,
        Decay,
        Remove,
        Age
    }
}
