using M = CyleMex.Model;

namespace CyleMex.Presentation
{
    /// <summary>A cursor to draw this frame: whose it is, where it is, and whether it draws a line, a mark, or both.</summary>
    public struct CursorMark
    {
        /// <summary>
        /// Only fighters that are not ghosts and not hidden by fog get a mark.
        /// </summary>
        public M.Fighter Fighter;
        public UnityEngine.Vector2 At;
        /// <summary>
        /// Line and Mark are never both false in a collected mark.
        /// </summary>
        public bool Line;
        public bool Mark;
        public bool Watched;
    }
}
