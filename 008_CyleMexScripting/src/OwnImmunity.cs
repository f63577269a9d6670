/*
 * Records a source id and how many ticks of immunity to it remain.
 */
namespace CyleMex.Scripting
{
    public struct OwnImmunity
    {
        public int SourceId;
        public int TicksLeft;
    }
}
