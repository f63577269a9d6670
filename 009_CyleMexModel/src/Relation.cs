namespace CyleMex.Model
{
    /// <summary>
    /// How "others" is resolved for another actor.
    /// </summary>
    public enum Relation
    {
        /// <summary>An opposing fighter.</summary>
        Foe,

        /// <summary>A fighter on the actor's own team.</summary>
        Friend
    }
}
