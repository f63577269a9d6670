using System.Collections.Generic;

namespace CyleMex.Model
{
    /// <summary>
    /// The tactics engine surface: the driver pipeline's seams into a bot's tactics.
    /// </summary>
    public interface IBotTactics
    {
        /// <summary>The strategic-intent field the driver reads.</summary>
        BotStyle Style { get; }

        /// <summary>Draws the bot's personality.</summary>
        void Start(PlayerBot bot);

        /// <summary>A decision step, a closing beat, or nothing.</summary>
        void Tick(PlayerBot bot);

        /// <summary>An elected action the gate refused.</summary>
        void Abort(PlayerBot bot);

        /// <summary>
        /// A reading of a fighter's telegraphed strike for the threat query: into is the caller's buffer,
        /// filled with the zones that would drive the defence.
        /// </summary>
        bool Telegraph(PlayerBot observer, Fighter f, List<BotZone> into);
    }
}
