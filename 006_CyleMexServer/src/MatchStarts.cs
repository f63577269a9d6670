using GameCommons.CustomContent;
using CyleMex.Model;
using CyleMex.Net;

namespace CyleMex.Server
{
    public static class MatchStarts
    {
        // 60 ticks per second, and two ticks of buffer behind the newest state
        public const byte TickRate = 60;
        public const int MinInterpTicks = 2;

        /// <summary>
        /// Everything a client needs to build its wire, its arena and its equipment list:
        /// the compiled schema's stamp, the quantizer settings, the arena bounds,
        /// the content hash, and the resolved roster. The server's arena bounds are sent
        /// rather than re-derived, so the client quantizes against the same bounds.
        /// </summary>
        public static MatchStart For(MatchRunner runner, ushort roomId, ushort yourPlayerId, Hash32 contentKey)
        {
            if (runner == null) throw new System.ArgumentNullException(nameof(runner));
            // Info is set only by BecomeReady, so a runner still loading or one that faulted while
            // loading has none.
            MatchInfo info = runner.Info ?? throw new System.InvalidOperationException("the runner is not Ready");
            MatchSetup setup = runner.Setup;
            // A setup without rules is treated as default rules.
            MatchRules rules = setup.Rules ?? new MatchRules();
            // A room never plays Free rules: MatchStart carries rounds, stock,
            // deathmatch and content modes only.
            if (rules.Type == MatchType.Free)
                throw new System.InvalidOperationException(
                    "rooms never play Free rules (MatchStart carries Rounds, Stock, Deathmatch or a content mode)");
            return new MatchStart
            {
                MatchSerial = setup.MatchSerial,
                RoomId = roomId,
                StartTick = info.StartTick,
                YourPlayerId = yourPlayerId,
                ContentKey = contentKey,
                SchemaHash = info.SchemaHash,
                ArenaId = setup.ArenaId,
                MatchType = (int)rules.Type,
                CustomMode = setup.CustomMode ?? "",
                ScoreToWin = (ushort)System.Math.Max(0, System.Math.Min(65535, rules.ScoreToWin)),
                Lives = (byte)System.Math.Max(0, System.Math.Min(255, rules.Lives)),
                RespawnTicks = (ushort)System.Math.Max(0, System.Math.Min(65535, rules.RespawnTicks)),
                Competitive = rules.Competitive,
                Mode = rules.Mode,
                BaseSizeMultiplier = runner.Content.BaseSizeMultiplier,
                XMin = info.Bounds.xMin,
                YMin = info.Bounds.yMin,
                XMax = info.Bounds.xMax,
                YMax = info.Bounds.yMax,
                TickRate = TickRate,
                FullEvery = setup.FullEvery,
                EventWindow = setup.EventWindow,
                MinInterpTicks = MinInterpTicks,
                Quant = runner.Wire.Quant,
                Roster = RosterOf(setup),
                // The dev switches the roster line carries, as the runner applies them.
                PredictAllowed = runner.PredictionAllowed,
                LagComp = runner.LagCompEnabled,
                // The level-placed object ids each client pre-spawns by.
                LevelObjects = runner.LevelObjects,
            };
        }

        public static RosterEntry[] RosterOf(MatchSetup setup)
        {
            var entries = new RosterEntry[setup.Roster.Count];
            for (int i = 0; i < entries.Length; i++)
            {
                RosterPlayer p = setup.Roster[i];
                // A player with no class id goes in slot 1 whatever its team.
                bool free = string.IsNullOrEmpty(p.ClassId);
                entries[i] = new RosterEntry
                {
                    PlayerId = p.PlayerId,
                    Name = p.Name,
                    ClassId = free ? "" : p.ClassId,
                    Slot = free ? 1 : RoomSlot.ForTeam(p.Team),
                    IsBot = p.IsBot,
                };
            }
            return entries;
        }
    }
}
