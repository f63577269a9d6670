using System.Collections.Generic;

namespace CyleMex.Model {
    /// <summary>
    /// Facade over World + Match for callers that want to drive the sim from
    /// inputs and drain events. No Unity lifecycle, no interpolation.
    /// </summary>
    public sealed class Simulation {
        public readonly World World;
        public readonly Match Match;

        public Simulation(IContent content, WorldConfig config, MatchRules rules, int seed) {
            World = new World(content, config, seed, WorldMode.Authoritative);
            Match = new Match(World, rules);
        }

        public int Tick => World.Tick;

        private readonly Dictionary<System.Type, object> cache = new Dictionary<System.Type, object>();

        /// <summary>This simulation's one state object of a kind, made on first use.</summary>
        public T Cache<T>() where T : class, new() {
            if (!cache.TryGetValue(typeof(T), out var state)) cache[typeof(T)] = state = new T();
            return (T)state;
        }

        public void SetInput(int playerId, InputFrame input) {
            var fighter = Match.FindPlayer(playerId)?.Fighter;
            // Input is dropped for unknown players and for fighters flagged IsControlled.
            if (fighter == null || fighter.IsControlled) {
                return;
            }
            fighter.RawInput = input;
        }

        /// <summary>
        /// BeginTick runs first, then match logic, then collision resolution; events from all three
        /// land in World.Events until drained.
        /// </summary>
        public void Step() {
            World.BeginTick();
            Match.Tick();
            World.ResolveCollisions();
        }

        public void DrainEvents(System.Collections.Generic.List<SimEvent> into) {
            World.Events.Drain(into);
        }
    }
}
