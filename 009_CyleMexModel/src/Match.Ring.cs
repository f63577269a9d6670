using System.Collections.Generic;

namespace CyleMex.Model
{
    public sealed partial class Match
    {
        /// <summary>
        /// The teams a ring kill's point goes to: every other team that still has a fighter
        /// standing in the fight, in team order.
        /// </summary>
        private List<Team> RingShareTeams(Fighter f)
        {
            var teams = new List<Team>();
            foreach (var p in ActivePlayers)
            {
                var other = p.Fighter;
                if (p.Team == f.Team || other.IsGhost || other.IsDead || other.Health <= 0f
                    || p.IsSpectator(World.Content) || teams.Contains(p.Team) || !Scores.ContainsKey(p.Team)) continue;
                teams.Add(p.Team);
            }
            teams.Sort();
            return teams;
        }
    }
}
