using System;
using System.Collections.Generic;
using System.Linq;
using CyleMex.Model;
using CyleMex.Net;
using CyleMex.Scripting;
using GameCommons.Lua;

using UnityEngine;

namespace CyleMex.Server
{
    /// <summary>A loaded match: the simulation, the arena it lives in and the content it plays.</summary>
    public sealed class LoadedMatch
    {
        /// <summary>The match's simulation.</summary>
        public Simulation Sim;

        /// <summary>Each bot's brain by player id.</summary>
        public readonly Dictionary<ushort, BotBrain> Bots = new Dictionary<ushort, BotBrain>();

        /// <summary>The content the match plays.</summary>
        public ContentDatabase Content;

        public ArenaJson Arena;

        /// <summary>The match's wire format.</summary>
        public MatchWire Wire;

        /// <summary>The ids of the level's own objects.</summary>
        public int[] LevelObjects;

        /// <summary>The arena's bounds grown by a margin, for aiming.</summary>
        public Rect AimBounds;
    }

    /// <summary>Builds matches from a room's setup.</summary>
    public static class MatchLoader
    {
        /// <summary>Builds one match's content and its world from a setup: the package, the content, the
        /// arena, the wire and the simulation with its roster. Throws on anything that would leave a room
        /// hosting a match that cannot stand up.</summary>
        public static LoadedMatch Load(IContentSource baseSource, MatchSetup setup, GameCommons.Lua.ILuaLog log)
        {
            if (baseSource == null) throw new ArgumentNullException(nameof(baseSource));
            if (setup == null) throw new ArgumentNullException(nameof(setup));

            // The package is checked first, so a bad package fails before any content or script
            // loads.
            var content = LoadContent(ContentSources.ForGameType(baseSource, PackageOf(setup)), log);
            var arena = content.Arenas.Get(setup.ArenaId) ??
                        throw new InvalidOperationException("arena '" + setup.ArenaId + "' is not in the content");
            // The index is built before the wire, which depends on it.
            var index = ContentIndex.Build(content, null);
            var match = new LoadedMatch
            {
                Content = content,
                Arena = arena,
                Wire = new MatchWire(setup.MatchSerial, QuantTable.Build(arena, content), index,
                    setup.EventWindow, null, setup.CustomMode),
                AimBounds = Grow(arena.Bounds, 1600.0f),
            };
            // BuildSimulation ends the simulation itself if it fails, so nothing is left running
            // here.
            BuildSimulation(match, setup);
            return match;
        }

        /// <summary>The package a setup carries, read back from its archive: null when the setup names no
        /// game type, and the matching package when it names one. Throws when a package comes without a
        /// game type, a game type comes without its package, the package does not read, or its hash is not
        /// the setup's.</summary>
        public static PackageSnapshot PackageOf(MatchSetup setup)
        {
            bool hasBytes = setup.PackageArchive != null && setup.PackageArchive.Length > 0;
            // A zero hash means a Standard match, which must come with no package at all.
            if (setup.PackageHash.IsZero)
            {
                if (hasBytes) throw new InvalidOperationException("a Standard match came with a package");
                return null;
            }

            if (!hasBytes)
                throw new InvalidOperationException(
                    "the match of game type " + setup.PackageHash.Short + " came without its package");

            var problems = new List<string>();
            var package = PackageSnapshot.FromArchive(setup.PackageArchive, PackageLimits.Protocol, problems, false)
                          ?? throw new InvalidOperationException("the game type's package doesn't read: " +
                                                                 string.Join("; ", problems.Take(3)));
            // The archive has to hash to exactly what the room announced, so a package that parsed
            // but was swapped is refused.
            if (package.Hash != setup.PackageHash)
                throw new InvalidOperationException("the package is " + package.Hash.Short +
                                                    ", not the room's " + setup.PackageHash.Short);
            return package;
        }

        /// <summary>Builds and checks one content set; throws when its scripts faulted or it holds any
        /// error.</summary>
        private static ContentDatabase LoadContent(IContentSource source, GameCommons.Lua.ILuaLog log)
        {
            var content = ContentDatabase.Load(new ContentLoadOptions
            {
                Source = source,
                Mode = ContentLoadMode.OneScript,
                Log = log ?? new DebugLuaLog(),
            });
            // Lua is null when the content has no scripts; a fault is thrown separately so callers
            // can tell script failures from content errors.
            if (content.Lua != null && content.Lua.Health.Faulted)
            {
                throw new LuaLoadFaultException(content.Lua.Health.Fault.ToString());
            }

            if (!content.Report.IsUsable)
            {
                // Only the first three errors are quoted, to keep the message short.
                throw new InvalidOperationException("the content of " + source.Label + " has errors: " +
                                                    string.Join("; ", content.Report.Issues
                                                        .Where(i => i.Severity == IssueSeverity.Error).Take(3)));
            }

            return content;
        }

        private static void BuildSimulation(LoadedMatch match, MatchSetup setup)
        {
            var content = match.Content;
            var config = new WorldConfig
            {
                BaseSizeMultiplier = content.BaseSizeMultiplier,
                Bounds = match.Arena.Bounds,
            };

            // Created before the try, so a failed creation needs no EndSimulation.
            match.Sim = content.CreateSimulation(config, RulesOf(content, setup), setup.Seed);
            try
            {
                if (setup.KeepsSaves)
                {
                    var saves = new MatchSaves();
                    foreach (var player in setup.Roster)
                        if (!player.IsBot && player.Saves != null) saves.Seed(player.PlayerId, player.Saves);
                    match.Sim.Match.Saves = saves;
                }

                // Spawn points and arena objects are added before the roster so players can spawn
                // into a finished arena.
                match.Sim.Match.SpawnPoints.AddRange(match.Arena.BuildSpawnPoints());
                ArenaObjects.Spawn(match.Sim.World, match.Arena, content.Lua);

                // Taken right after the arena objects spawn and before any player, while level
                // objects still hold the ids from 1 on.
                match.LevelObjects = LevelObjectIds(match.Sim.World);

                foreach (var player in setup.Roster)
                {
                    AddPlayer(match, player);
                }
            }
            catch
            {
                // The simulation is ended before the failure goes on.
                content.EndSimulation(match.Sim);
                throw;
            }
        }

        /// <summary>The match's rules, copied from the setup; a custom match also gets the mode the setup
        /// names, which must be in the content.</summary>
        private static MatchRules RulesOf(ContentDatabase content, MatchSetup setup)
        {
            // Fields are copied into a new instance, so changes the simulation makes never reach
            // the setup's own rules object.
            var supplied = setup.Rules ?? new MatchRules();
            var rules = new MatchRules
            {
                Type = supplied.Type,
                RespawnTicks = supplied.RespawnTicks,
                ScoreToWin = supplied.ScoreToWin,
                Lives = supplied.Lives,
                Competitive = supplied.Competitive,
                Mode = supplied.Mode,
            };

            if (rules.Type != MatchType.Custom)
            {
                return rules;
            }

            rules.Custom = content.GetMode(setup.CustomMode) ??
                           throw new InvalidOperationException(
                               "mode '" + setup.CustomMode + "' is not in the content");
            return rules;
        }

        /// <summary>The ids the level's own builder gave its objects, a run from 1 on a fresh world.</summary>
        private static int[] LevelObjectIds(World world)
        {
            var ids = new List<int>();
            // Stops at the first id that is missing or not a level object, so the run must be
            // contiguous.
            for (var id = 1; world.Find(id) is Actor actor && actor.IsLevelObject; id++)
            {
                ids.Add(id);
            }

            return ids.ToArray();
        }

        /// <summary>Seats one roster entry: players with the class they named, spectators with the
        /// spectator class, and bots with a brain of their own.</summary>
        public static void AddPlayer(LoadedMatch match, in RosterPlayer player)
        {
            var content = match.Content;
            // An empty or null class id is what marks a spectator.
            var isSpectator = string.IsNullOrEmpty(player.ClassId);
            var className = isSpectator ? SpectatorClass(content) : player.ClassId;
            // The resolved class must exist, including the spectator class the content names.
            if (content.GetFighter(className) == null)
                throw new InvalidOperationException(
                    $"class '{className}' of player {player.PlayerId} is not in the content");

            // Spectators join on the default team.
            match.Sim.Match.AddPlayer(player.PlayerId, player.Name, className,
                isSpectator ? default(Team) : player.Team, player.IsBot);
            if (player.IsBot)
            {
                // A repeated bot id replaces the earlier brain rather than throwing.
                match.Bots[player.PlayerId] = content.Bots.Create(BotSkill.Default, player.BotSeed);
            }
        }

        /// <summary>The class the content names for spectators.</summary>
        public static string SpectatorClass(ContentDatabase content)
        {
            return content.SpectatorClassId;
        }

        private static Rect Grow(Rect r, float margin)
        {
            return Rect.MinMaxRect(r.xMin - margin, r.yMin - margin, r.xMax + margin, r.yMax + margin);
        }
    }

    /// <summary>A match's scripts faulted while its content loaded. Thrown out of
    /// <see cref="MatchLoader.Load"/> before anything spawns.</summary>
    public sealed class LuaLoadFaultException : Exception
    {
        public LuaLoadFaultException(string message) : base(message)
        {
        }
    }
}
