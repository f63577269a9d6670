using CyleMex.Model;
using UnityEngine;

namespace CyleMex.Server
{
    /// <summary>
    /// One seat's input for this tick. `Prediction` is the seat's prediction
    /// state; `Queue` is the seat's intake counters for the tick log.
    /// </summary>
    public readonly struct RunnerInput
    {
        public readonly ushort PlayerId;
        public readonly WireInputFrame Frame;
        public readonly PredictedInput Prediction;
        public readonly SeatQueueStats Queue;

        public RunnerInput(ushort playerId, WireInputFrame frame, PredictedInput prediction)
            : this(playerId, frame, prediction, SeatQueueStats.None)
        {
        }

        /// <summary>
        /// SeatQueueStats.None stands in for the intake counters when the three-argument
        /// constructor is used.
        /// </summary>
        public RunnerInput(ushort playerId, WireInputFrame frame, PredictedInput prediction, SeatQueueStats queue)
        {
            PlayerId = playerId;
            Frame = frame;
            Prediction = prediction;
            Queue = queue;
        }

        /// <summary>
        /// The model input for `fighter`: the facing is NaN unless the
        /// prediction sends one.
        /// </summary>
        public InputFrame ToInputFrame(Fighter fighter, Rect aimBounds)
        {
            // NaN marks "no facing" so the frame conversion can tell an absent facing from a real
            // angle of zero.
            return Frame.ToInputFrame(fighter, aimBounds, Prediction.SendsFacing ? Prediction.Facing : float.NaN);
        }
    }

    /// <summary>
    /// Lua's own output. While deferred, lines are queued and replayed on
    /// GoLive; afterwards they go straight to the log.
    /// </summary>
    internal sealed class ServerLuaLog : GameCommons.Lua.ILuaLog
    {
        private enum Level { Info, Warning, Error }

        private readonly IServerLog log;
        private readonly System.Collections.Concurrent.ConcurrentQueue<(Level, string)> waiting
            = new System.Collections.Concurrent.ConcurrentQueue<(Level, string)>();
        /// <summary>
        /// Volatile so a Write on another thread sees GoLive's switch without a lock; a line
        /// written during the switch may still land in the queue after draining and wait for a
        /// later GoLive.
        /// </summary>
        private volatile bool deferred;

        public ServerLuaLog(IServerLog log, bool deferred)
        {
            // A null log falls back to the null log, so Emit never has to check for one.
            this.log = log ?? NullServerLog.Instance;
            this.deferred = deferred;
        }

        public void Info(string message) => Write(Level.Info, message);
        public void Warning(string message) => Write(Level.Warning, message);
        public void Error(string message) => Write(Level.Error, message);

        /// <summary>
        /// The flag drops before draining so new lines go straight out instead of joining a queue
        /// that is being emptied.
        /// </summary>
        public void GoLive()
        {
            deferred = false;
            while (waiting.TryDequeue(out var line)) Emit(line.Item1, line.Item2);
        }

        private void Write(Level level, string message)
        {
            if (deferred) { waiting.Enqueue((level, message)); return; }
            Emit(level, message);
        }

        private void Emit(Level level, string message)
        {
            // Every script line is cleaned and cut to 400 characters before it reaches the match
            // log.
            string text = LogText.Clean(message, 400);
            switch (level)
            {
                case Level.Info: log.Info(text); break;
                case Level.Warning: log.Warn(text); break;
                // Error is the default branch, so any level other than Info or Warning is logged
                // as an error.
                default: log.Error(text); break;
            }
        }
    }
}
