// Stand-in for UnityEngine.SceneManagement: the player has one scene, always loaded (the game builds everything in code).
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
