/*
 * Three tint choices, with two extra names for Any.
 */
namespace CyleMex.View3D
{
    public enum PartTint
    {
        Any = 0,
        Plain = 1,
        Tinted = 2,
        /// <summary>
        /// These aliases equal zero, so they compare equal to Any.
        /// </summary>
        Game = Any,
        Always = Any,
    }
}
