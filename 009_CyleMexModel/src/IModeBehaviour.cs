namespace CyleMex.Model
{
    /// <summary>
    /// The game-mode contract: a mode drives match flow through its own hooks and the
    /// Match it is handed.
    /// </summary>
    public interface IModeBehaviour
    {
        /// <summary>Called once as the match begins.</summary>
        void OnStart(Match match);

        /// <summary>The mode's match-flow tick.</summary>
        void OnTick(Match match);

        /// <summary>Called once as each fighter enters play.</summary>
        void OnSpawn(Match match, Fighter f);

        /// <summary>Called when a fighter dies.</summary>
        void OnDeath(Match match, Fighter victim, Fighter killer);

        /// <summary>The mode half of the hud state the HUD view observes.</summary>
        object GetHudState(Match match, int team);

        /// <summary>A chat command the mode recognises.</summary>
        void OnCommand(Match match, Fighter f, string command, string arg);
    }
}
