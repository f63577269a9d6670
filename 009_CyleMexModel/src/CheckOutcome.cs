namespace CyleMex.Model
{
    /// <summary>
    /// What CheckContact decided about one axis flag — the value written to the local shadow.
    /// </summary>
    public enum CheckOutcome : byte
    {
        /// <summary>No fact either way — the shadow keeps its last known value.</summary>
        Ignored = 0,
        /// <summary>The pair is apart.</summary>
        Apart = 1,
        /// <summary>The pair is touching.</summary>
        Touching = 2,

        // Names the callers use.
        Visibility = Ignored,
        Checked = Apart,
        Passed = Apart,
    }
}
