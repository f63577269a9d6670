using System;

namespace CyleMex.Server
{
    /// <summary>
    /// A runner's lifecycle, reported to the room.
    /// </summary>
    /// <remarks>
    /// <see cref="Faulted"/> closes the room for every cause <i>except</i> an engine failure
    /// (<see cref="ClosesRoom"/>).
    /// </remarks>
    public readonly struct RunnerStatus
    {
        /// <summary>The longest fault text kept; longer text is cut.</summary>
        public const int MaxTextLength = 200;

        public readonly RunnerState State;
        public readonly RunnerFault Fault;
        public readonly string Text;

        private RunnerStatus(RunnerState state, RunnerFault fault, string text)
        {
            State = state;
            Fault = fault;
            Text = text;
        }

        /// <summary>
        /// Each status is built fresh; non-fault states carry no fault and null text.
        /// </summary>
        public static RunnerStatus Loading => new RunnerStatus(RunnerState.Loading, RunnerFault.None, null);

        public static RunnerStatus Ready => new RunnerStatus(RunnerState.Ready, RunnerFault.None, null);

        public static RunnerStatus Running => new RunnerStatus(RunnerState.Running, RunnerFault.None, null);

        public static RunnerStatus Slow => new RunnerStatus(RunnerState.Slow, RunnerFault.None, null);

        public static RunnerStatus Faulted(RunnerFault fault, string text)
        {
            // A fault without a kind would not report as closing the room the way a real fault
            // does, so it is refused.
            if (fault == RunnerFault.None) throw new ArgumentException("a fault needs a kind", "fault");

            if (text == null) text = "";
            // Text longer than MaxTextLength is cut to its first 200 characters.
            if (text.Length > MaxTextLength) text = text.Substring(0, MaxTextLength);

            return new RunnerStatus(RunnerState.Faulted, fault, text);
        }

        public bool IsFaulted => State == RunnerState.Faulted;

        /// <summary>Whether this report ends the room: every fault except an engine failure.</summary>
        public bool ClosesRoom => IsFaulted && Fault != RunnerFault.EngineError;

        public override string ToString()
        {
            // Faulted reports show their fault and text; other states print the state name alone.
            return IsFaulted ? $"Faulted({Fault}, {Text})" : State.ToString();
        }
    }
}
