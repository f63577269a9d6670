/*
 * Two issue severities: Warning is 0 and Error is 1.
 */
namespace CyleMex.Scripting
{
    public enum IssueSeverity
    {
        Warning = 0,
        Error = 1,
    }
}
