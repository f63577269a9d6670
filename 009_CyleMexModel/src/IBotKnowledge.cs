using UnityEngine;

namespace CyleMex.Model
{
    /// <summary>
    /// What the driver pipeline and the threat query ask of the tactical knowledge layer.
    /// </summary>
    public interface IBotKnowledge
    {
        /// <summary>The tactics engine a fighter of the class uses, or null for the standard driver.</summary>
        IBotTactics Tactics(string classId);

        /// <summary>A threat hint for the actor, or null.</summary>
        BotThreatHint Hint(string actorId);
    }
}
