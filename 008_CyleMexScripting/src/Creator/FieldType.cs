/*
 * Three field kinds, numbered 0 to 2; Options is another name for Choice.
 */
namespace CyleMex.Scripting.Creator
{
    public enum FieldType
    {
        Number = 0,
        Choice = 1,
        Toggle = 2,
        Options = Choice,
    }
}
