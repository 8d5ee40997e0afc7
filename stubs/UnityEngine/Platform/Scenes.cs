// Stand-in for the Unity engine: scenes. The stand-in loads no scene files, so its objects live in one scene and one physics world.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        int m_Handle;

        /// <summary>Only a scene the engine made is valid; the default one is not.</summary>
        public bool IsValid() => m_Handle != 0;

        public PhysicsScene GetPhysicsScene() => Physics.defaultPhysicsScene;
    }

    public static class SceneManager
    {
        /// <summary>Raised when a scene is loaded; the stand-in loads none.</summary>
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null)
                throw new ArgumentException("The GameObject is null.");
            if (!scene.IsValid())
                throw new ArgumentException("The scene is invalid.");
        }
    }
}
