/*
 * Three origins for a game type; Own, Local and SavedLocally are all names for Mine.
 */
namespace CyleMex.Scripting
{
    public enum GameTypeOrigin
    {
        Standard = 0,
        Mine = 1,
        Downloaded = 2,
        Own = Mine,
        Local = Mine,
        SavedLocally = Mine,
    }
}
