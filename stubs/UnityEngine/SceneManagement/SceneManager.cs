// Stand-in for UnityEngine.SceneManagement: scenes are built in code by builders registered by
// the start; LoadScene destroys the current scene at the end of the frame and builds the next.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// LoadScene only records the name of a registered scene. ApplyPending later clears the world,
    /// unloads the old scene, builds the new one under a fresh handle, raises sceneLoaded and
    /// completes any async operation. Scene equality and loaded state go by handle.
    /// </summary>
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        private static readonly HashSet<int> _loaded = new HashSet<int>();
        internal int handle;
        internal string sceneName;
        internal Scene(string name, int handle) { sceneName = name; this.handle = handle; _loaded.Add(handle); }
        internal void Unload() => _loaded.Remove(handle);
        public string name => sceneName;
        public bool isLoaded => handle != 0 && _loaded.Contains(handle);
        public bool IsValid() => handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return World.objects.Where(g => !g.destroyed && g.transform.parent == null && g.sceneRef.handle == h).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> _builders = new Dictionary<string, Action>();
        private static int _nextHandle = 1;
        private static string _pending;
        private static AsyncOperation _pendingOp;

        /// <summary>Registers the code that builds a scene (the start's part of the build settings).</summary>
        public static void Register(string name, Action build) => _builders[name] = build;
        internal static bool IsRegistered(string name) => name != null && _builders.ContainsKey(name);
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => World.activeScene;
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!IsRegistered(sceneName)) { Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings"); return; }
            // The mode is ignored, so an additive load replaces the scene like a single load,
            // unlike Unity.
            _pending = sceneName;
        }
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            LoadScene(sceneName);
            return _pendingOp = new AsyncOperation();
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.sceneRef = scene;
            go.dontDestroy = false;
        }

        /// <summary>Loads the pending scene now (the host does this at the end of a frame).</summary>
        public static void ApplyPending()
        {
            if (_pending == null) return;
            string name = _pending;
            var op = _pendingOp;
            _pending = null; _pendingOp = null;
            World.ClearScene();
            World.activeScene.Unload();
            World.activeScene = new Scene(name, _nextHandle++);
            World.Build(_builders[name]);
            sceneLoaded?.Invoke(World.activeScene, LoadSceneMode.Single);
            op?.Complete();
        }
    }
}
