// Stand-in for UnityEngine.SceneManagement (the engine's scenes, which cannot be had here): one scene
// that holds every object in play.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;

        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        internal static Scene Current => new Scene { handle = 1 };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // The one scene keeps its objects; sceneLoaded is raised at once.
        public static void LoadScene(string sceneName)
        {
            sceneLoaded?.Invoke(Current, LoadSceneMode.Single);
        }
    }
}
