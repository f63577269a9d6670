/*
 * Maps lobby slot numbers to roles: 0 is unassigned, 1 is spectator, and 2 through 8 are teams,
 * with slot = 2 + team value, so slot 4 is team value 2.
 */
using System;
using CyleMex.Model;

namespace CyleMex.Net
{
    /// <summary>The lobby roster's slot numbers.</summary>
    public static class RoomSlot
    {
        public const int Unassigned = 0;
        public const int Spectator = 1;
        public const int FirstTeam = 2;
        public const int Max = 8;

        public static int ForTeam(Team team) { return FirstTeam + (int)team; }

        public static bool IsTeam(int slot) { return slot >= FirstTeam && slot <= Max; }

        public static Team TeamOf(int slot)
        {
            if (!IsTeam(slot))
            {
                throw new ArgumentOutOfRangeException(nameof(slot), $"slot {slot} is not a team");
            }
            return (Team)(slot - FirstTeam);
        }
    }
}
