// Stand-in for UnityEngine.SceneManagement: the player has one scene, always loaded (the game builds everything in code).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "Main";
        public bool isLoaded => true;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();
    }
}
