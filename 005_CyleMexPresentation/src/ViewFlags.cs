/*
 * String keys that ViewFrame.Prepare looks for in a fighter's TickViewFlags to choose cursors,
 * blind markers and camera behaviour.
 */
namespace CyleMex.Presentation
{
    /// <summary>The view flags a fighter may carry this tick.</summary>
    public static class ViewFlags
    {
        public const string Blind = "blind";
        public const string BlindCursor = "blind_cursor";
        public const string DrunkCamera = "drunk_camera";
        /// <summary>
        /// When both spin flags are present, clockwise wins and Spin is 1.
        /// </summary>
        public const string DumbSpinCw = "dumb_spin_cw";
        public const string DumbSpinCcw = "dumb_spin_ccw";
        public const string CursorLine = "cursor_line";
        public const string ShowCursor = "show_cursor";
        public const string HoldCamera = "hold_camera";
    }
}
