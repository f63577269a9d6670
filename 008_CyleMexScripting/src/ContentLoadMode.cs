/*
 * Two load modes, Full and Presentation; every other name is an alias sharing value 0 or 1.
 */
namespace CyleMex.Scripting
{
    public enum ContentLoadMode
    {
        Full = 0,
        Presentation = 1,
        Strict = Full,
        OneScript = Full,
        Preview = Full,
        Client = Presentation,
        DataOnly = Presentation,
    }
}
