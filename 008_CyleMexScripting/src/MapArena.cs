namespace CyleMex.Scripting
{
    // One arena a map offers, as read from its arenas/<id>.json.
    public sealed class MapArena
    {
        // The filename part of arenas/<id>.json.
        public string Id;

        // The arena's display name, or its id when it gives none.
        public string Name;

        // Arenas are listed by this order, and by their id where it is equal.
        public int MenuOrder;

        // The modes it runs, as the arena file lists them; null when it doesn't say.
        public string[] Modes;
    }
}
