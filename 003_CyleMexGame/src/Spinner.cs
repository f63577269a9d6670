using UnityEngine;

namespace CyleMex.Game
{
    // Turns steadily on itself, independent of the game's time scale.
    public sealed class Spinner : MonoBehaviour
    {
        private void Update()
        {
            // 240 degrees a second clockwise, so one turn takes 1.5 s, even while the game is
            // paused.
            transform.Rotate(0, 0, -240 * Time.unscaledDeltaTime);
        }
    }
}
