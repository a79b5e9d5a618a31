// Stand-in for Unity's scene management (SceneManager, Scene, LoadSceneMode), written for this project.
// No scene files exist here, so a scene's content is made by code: whoever plays the game's part registers a
// builder per scene name in SceneManager.SceneBuilders (stand-in only). LoadScene(name) then, at once (not at the
// next frame as the engine does): destroys the root objects of the scenes loaded so far (OnDisable/OnDestroy are
// sent; objects kept with DontDestroyOnLoad or flagged HideFlags.DontSave stay), makes a new scene of that name the active one, runs the builder
// (every GameObject made without a parent goes into the active scene, so into the new one; Awake runs as it
// adds components), and raises sceneLoaded(scene, mode). A name with no builder is an error and loads nothing.
// At start the active scene is an empty one named "".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int _handle;

        internal Scene(int handle) { _handle = handle; }

        public string name { get { return SceneManager.Data(_handle)?.Name; } }
        public bool isLoaded { get { return SceneManager.Data(_handle)?.Loaded ?? false; } }
        public int buildIndex { get { return SceneManager.Data(_handle)?.BuildIndex ?? -1; } }
        public bool IsValid() { return SceneManager.Data(_handle) != null; }

        /// <summary>The live objects without a parent in this scene.</summary>
        public GameObject[] GetRootGameObjects()
        {
            var h = _handle;
            return Object.AllLive<GameObject>().Where(g => g.transform.parent == null && g.sceneHandle == h).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) { return a._handle == b._handle; }
        public static bool operator !=(Scene a, Scene b) { return a._handle != b._handle; }
        public bool Equals(Scene other) { return _handle == other._handle; }
        public override bool Equals(object obj) { return obj is Scene s && Equals(s); }
        public override int GetHashCode() { return _handle; }
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public string Name;
            public bool Loaded;
            public int BuildIndex;
        }

        /// <summary>
        /// Stand-in only: the code that makes each scene's objects, by scene name; LoadScene runs it after the new
        /// scene is made active. The order in which scenes are first loaded gives their buildIndex.
        /// </summary>
        public static readonly Dictionary<string, Action> SceneBuilders = new Dictionary<string, Action>();

        private static readonly Dictionary<int, SceneData> Scenes = new Dictionary<int, SceneData>
        {
            { 1, new SceneData { Name = "", Loaded = true, BuildIndex = -1 } },
            { DontDestroyOnLoadHandle, new SceneData { Name = "DontDestroyOnLoad", Loaded = true, BuildIndex = -1 } }
        };

        private static readonly List<string> BuildOrder = new List<string>();
        private static int _nextHandle = 2;

        internal const int DontDestroyOnLoadHandle = -1;
        internal static int ActiveHandle = 1;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static SceneData Data(int handle) { return Scenes.TryGetValue(handle, out var d) ? d : null; }

        public static Scene GetActiveScene() { return new Scene(ActiveHandle); }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (sceneName == null || !SceneBuilders.TryGetValue(sceneName, out var build))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded: no builder is registered for it.");
                return;
            }

            if (mode == LoadSceneMode.Single)
            {
                foreach (var p in Scenes.Where(p => p.Key != DontDestroyOnLoadHandle && p.Value.Loaded).ToArray())
                {
                    foreach (var go in new Scene(p.Key).GetRootGameObjects())
                    {
                        if ((go.hideFlags & HideFlags.DontSave) != HideFlags.DontSave) Object.DestroyImmediate(go);
                    }
                    p.Value.Loaded = false;
                }
            }

            if (!BuildOrder.Contains(sceneName)) BuildOrder.Add(sceneName);
            var handle = _nextHandle++;
            Scenes[handle] = new SceneData { Name = sceneName, Loaded = true, BuildIndex = BuildOrder.IndexOf(sceneName) };
            var previous = ActiveHandle;
            ActiveHandle = handle;
            try
            {
                build();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            if (mode == LoadSceneMode.Additive) ActiveHandle = previous;
            foreach (var handler in sceneLoaded?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    ((UnityAction<Scene, LoadSceneMode>)handler)(new Scene(handle), mode);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
