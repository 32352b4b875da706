// Stand-in for the Unity engine: SceneManager, which runs the scene builders the host registered by build index.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public static class SceneManager
    {
        // Single first unloads every GameObject (assets such as meshes and materials stay, as in Unity);
        // Additive keeps them. The builder runs at once.
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (!Host.s_Scenes.TryGetValue(sceneBuildIndex, out var build))
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            if (mode == LoadSceneMode.Single) Host.UnloadGameObjects();
            build();
        }
    }
}

namespace UnityEngine
{
    public static partial class Host
    {
        internal static readonly Dictionary<int, Action> s_Scenes = new Dictionary<int, Action>();

        // The builder creates the scene's objects; SceneManager.LoadScene(buildIndex, mode) runs it.
        public static void RegisterScene(int buildIndex, Action build) => s_Scenes[buildIndex] = build;

        internal static void UnloadGameObjects()
        {
            foreach (var o in Snapshot(s_Objects))
                if (!o.m_Destroyed && o is GameObject go && go.m_Transform.m_Parent == null) DestroyNow(go);
        }
    }
}
