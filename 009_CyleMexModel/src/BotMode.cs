namespace CyleMex.Model
{
    /// <summary>The driver a fighter runs under.</summary>
    public enum BotMode
    {
        /// <summary>The standard driver — clock-gated decisions, threat reads, the tactics engine.</summary>
        Fight,
        /// <summary>No driver; the fighter is driven from outside.</summary>
        Disabled,
        /// <summary>Tactics with the mode's respawn convention overridden — always the solo timer, never
        /// the wave clock — so the bot joins the queue and waits.</summary>
        Lobby,
        /// <summary>The fighter only observes, moving or aiming when told to (BotMove).</summary>
        Ghost,
        /// <summary>The fighter remains a real obstacle while its body and attack state are frozen.</summary>
        Locked,
        /// <summary>A revocable hold: the fighter waits until it is explicitly resumed.</summary>
        Idle,
    }
}
