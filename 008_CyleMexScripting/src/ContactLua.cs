using CyleMex.Model;

namespace CyleMex.Scripting
{
    /// A wall or surface a fighter bumped into: its normal, depth and who it
    /// belongs to relative to the fighter.
    public sealed class ContactLua
    {
        private readonly Contact contact;
        /// <summary>
        /// Built per contact; the flags are read straight from the contact each time.
        /// </summary>
        public ContactLua(Contact contact) { this.contact = contact; }

        public float nx => contact.Normal.x;
        public float ny => contact.Normal.y;
        public float depth => contact.Depth;
        public bool isFoe => contact.IsFoe;
        public bool isFriend => contact.IsFriend;
        public bool isOwn => contact.IsOwn;
    }
}
