// Stand-in for Unity's scene manager (UnityEngine.SceneManagement, not the real one): loading a
// scene by name raises sceneLoaded with it.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName) =>
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);

        internal static void ClearListeners() => sceneLoaded = null;
    }
}
