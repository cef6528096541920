// Stand-in for the Unity engine's runtime services: coroutines and yield instructions, Time,
// Debug (to stdout), Application, PlayerPrefs (a file under the data folder), Resources,
// Screen, Cursor and AudioListener.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float time) { _until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < _until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal float resumeAt;
        internal bool done;
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> _running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, root = routine };
            co.stack.Push(routine);
            _running.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(Coroutine co) { if (co != null) { co.done = true; _running.Remove(co); } }
        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in _running.Where(c => c.owner == owner && (c.root == routine || c.stack.Contains(routine))).ToList()) Stop(co);
        }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in _running.Where(c => ReferenceEquals(c.owner, owner)).ToList()) Stop(co);
        }

        private static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.waitingOn)
            {
                case null: return !endOfFrame;
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= co.resumeAt;
                case Coroutine other: return !endOfFrame && other.done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                case IEnumerator e: return !endOfFrame && !e.MoveNext();
                default: return !endOfFrame;
            }
        }

        internal static void Step(bool endOfFrame)
        {
            foreach (var co in _running.ToList())
            {
                if (co.done) continue;
                if (co.owner == null || !co.owner.gameObject.activeInHierarchy) { Stop(co); continue; }
                if (Ready(co, endOfFrame)) Advance(co);
            }
        }

        private static void Advance(Coroutine co)
        {
            while (!co.done && co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(co); return; }
                if (co.done) return;
                if (!more) { co.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { co.stack.Push(nested); continue; }
                co.waitingOn = y;
                if (y is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
                if (y is CustomYieldInstruction c && !c.keepWaiting) continue;
                return;
            }
            co.done = true;
            _running.Remove(co);
        }
    }

    public static class Time
    {
        private static float _timeScale = 1f;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float timeScale
        {
            get => _timeScale;
            set { if (value < 0) throw new ArgumentException("Time.timeScale must be non-negative"); _timeScale = value; }
        }
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // The scaled delta is not capped here; Unity limits deltaTime to
            // Time.maximumDeltaTime, a third of a second by default.
            deltaTime = dt * _timeScale;
            time += deltaTime;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Where Debug lines go; the host prints them, tests may read them.</summary>
        public static event Action<LogType, string> Logged;
        public static TextWriter Out = Console.Out;
        /// <summary>
        /// The context object is accepted but never used; in the Unity Editor it is the object that
        /// a click on the Console entry highlights.
        /// </summary>
        private static void Write(LogType type, object message, Object context = null)
        {
            string text = type == LogType.Log ? $"{message}" : $"[{type}] {message}";
            Logged?.Invoke(type, text);
            Out?.WriteLine(text);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogException(Exception e) => Write(LogType.Exception, e);
        public static void LogException(Exception e, Object context) => Write(LogType.Exception, e);
    }


    public static class Application
    {
        /// <summary>
        /// Always true here, while Unity's is false in the Editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool IsPlaying(Object o) => true;
        public static int targetFrameRate { get; set; } = -1;
        public static bool QuitRequested { get; private set; }
        public static event Action quitting;
        /// <summary>The data folder: the environment variable STANDIN_DATA, else a folder in the
        /// user's local data.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("STANDIN_DATA");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FlatGame");
                Directory.CreateDirectory(path);
                return path;
            }
        }
        public static bool CanStreamedLevelBeLoaded(string sceneName) => SceneManagement.SceneManager.IsRegistered(sceneName);
        /// <summary>
        /// Only sets QuitRequested and sends the quitting event and OnApplicationQuit, once until
        /// ResetQuit; nothing exits here, whereas a Unity player shuts down.
        /// </summary>
        public static void Quit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            quitting?.Invoke();
            foreach (var go in World.objects.ToArray())
                foreach (var c in go.components.ToArray()) World.SendMessage(c, "OnApplicationQuit");
        }
        internal static void ResetQuit() => QuitRequested = false;
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, string> _values;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.txt");
        private static Dictionary<string, string> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) _values[Uri.UnescapeDataString(line.Substring(0, tab))] = Uri.UnescapeDataString(line.Substring(tab + 1));
                    }
                return _values;
            }
        }
        /// <summary>Forgets what was read, so that the next call reads the data folder again.</summary>
        public static void Reload() => _values = null;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static string GetString(string key, string def = "") => Values.TryGetValue(key, out var v) ? v : def;
        public static void SetInt(string key, int value) => Values[key] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static int GetInt(string key, int def = 0) => Values.TryGetValue(key, out var v) && int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i) ? i : def;
        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        public static float GetFloat(string key, float def = 0f) => Values.TryGetValue(key, out var v) && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : def;
        /// <summary>
        /// Values reach the file only when Save is called; Unity keeps PlayerPrefs in the
        /// platform's own store, such as the registry on Windows, and also writes them on its own
        /// when the application quits, which Quit here does not do.
        /// </summary>
        public static void Save() =>
            File.WriteAllLines(FilePath, Values.Select(p => Uri.EscapeDataString(p.Key) + "\t" + Uri.EscapeDataString(p.Value)));
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Func<Object>> _assets = new Dictionary<string, Func<Object>>();
        /// <summary>Registers what a Resources folder of the build would hold (the start does).</summary>
        public static void Register(string path, Func<Object> asset) => _assets[path] = asset;
        private static readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();
        public static Object Load(string path)
        {
            if (_loaded.TryGetValue(path, out var o) && o != null) return o;
            return _assets.TryGetValue(path, out var f) ? _loaded[path] = f() : null;
        }
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        public static T[] LoadAll<T>(string path) where T : Object =>
            _assets.Keys.Where(k => path == "" || k == path || k.StartsWith(path.TrimEnd('/') + "/")).Select(k => Load(k) as T).Where(x => x != null).ToArray();
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080; Unity reports the current window or screen resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }


    public static class Cursor
    {
        /// <summary>
        /// Only stored; Unity shows or hides the system pointer.
        /// </summary>
        public static bool visible { get; set; } = true;
    }

    public static class AudioListener
    {
        /// <summary>
        /// Only stored: AudioSource here never reads it, whereas in Unity pausing the listener
        /// pauses every source not set to ignoreListenerPause.
        /// </summary>
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = Color.gray;
        public static float reflectionIntensity { get; set; } = 1f;
        public static Color subtractiveShadowColor { get; set; } = Color.gray;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
