/*
 * The two outcomes of a resume: Yielded is 0 and Ended is 1.
 */
namespace CyleMex.Scripting
{
    public enum ResumeResult
    {
        Yielded = 0,
        Ended = 1,
    }
}
