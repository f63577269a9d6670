/*
 * Classifies package files; Forbidden is 0, so a default value of this enum reads as Forbidden.
 */
namespace CyleMex.Scripting
{
    public enum PackageFileKind
    {
        Forbidden = 0,
        Metadata = 1,
        TuningPatch = 2,
        Content = 3,
        Image = 4,
        Model = 5,
    }
}
