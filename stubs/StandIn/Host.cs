// Stand-in for the Unity player around the game: boots the game's runtime-initialize methods,
// loads scenes, runs fixed frames and takes typed commands (press, hold, key, click, wait,
// screen, quit) from a reader. Debug lines go to the same writer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Input = UnityEngine.InputSystem.Input;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Host
    {
        /// <summary>
        /// Frames here always last exactly this many seconds, whereas the Unity player's frame time
        /// follows real elapsed time.
        /// </summary>
        public const float FrameTime = 1f / 30f;
        private static readonly List<Assembly> _game = new List<Assembly>();
        private static readonly Queue<Action> _atFrameStart = new Queue<Action>();
        private static bool _hooked;

        /// <summary>Extra lines for `screen` (the start adds the player's place, focus and clock).</summary>
        public static event Action<TextWriter> ScreenReport;

        /// <summary>Runs the game's RuntimeInitializeOnLoadMethods that come before the first scene.</summary>
        public static void Boot(params Assembly[] game)
        {
            if (!_hooked)
            {
                _hooked = true;
                World.BeforeUpdate += () => { while (_atFrameStart.Count > 0) _atFrameStart.Dequeue()(); Input.Tick(); };
                Physics.Hook();
            }
            _game.Clear();
            _game.AddRange(game);
            foreach (var type in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                RunInitializers(type);
        }

        private static void RunInitializers(RuntimeInitializeLoadType when)
        {
            foreach (var assembly in _game)
                foreach (var type in assembly.GetTypes())
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && a.loadType == when)
                            m.Invoke(null, null);
        }

        /// <summary>Loads a registered scene now.</summary>
        public static void Load(string scene)
        {
            Application.ResetQuit();
            SceneManager.LoadScene(scene);
            SceneManager.ApplyPending();
            // Unity runs AfterSceneLoad initializers only once, after the first scene, but here
            // they run again after every call to Load.
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        public static void Frame() => World.Frame(FrameTime);

        public static void Wait(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < frames && !Application.QuitRequested; i++) Frame();
        }

        /// <summary>Queues work for the start of the next frame, where the Input System delivers input.</summary>
        public static void AtFrameStart(Action action) => _atFrameStart.Enqueue(action);

        public static InputAction FindAction(string path) =>
            InputSystem.enabledActions.Concat(Input.Assets.SelectMany(a => a)).FirstOrDefault(a => a.actionMap != null && string.Equals(a.actionMap.name + "/" + a.name, path, StringComparison.OrdinalIgnoreCase));

        public static void Press(string path)
        {
            var action = FindAction(path) ?? throw new ArgumentException("No action " + path);
            AtFrameStart(() => Input.SetAction(action, 1f));
            Frame();
            AtFrameStart(() => Input.SetAction(action, 0f));
            Frame();
        }

        public static void Hold(string path, Vector2 value, float seconds)
        {
            var action = FindAction(path) ?? throw new ArgumentException("No action " + path);
            AtFrameStart(() => Input.SetAction(action, value));
            Wait(seconds);
            AtFrameStart(() => Input.SetAction(action, Vector2.zero));
            Frame();
        }

        public static void Key(string name)
        {
            var control = Keyboard.current.allControls.Concat(Gamepad.current != null ? Gamepad.current.allControls : Enumerable.Empty<InputControl>())
                .FirstOrDefault(c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("No key " + name);
            AtFrameStart(() => Input.SetControl(control, 1f));
            Frame();
            AtFrameStart(() => Input.SetControl(control, 0f));
            Frame();
        }

        /// <summary>Clicks the active, interactable button of that name (the nth of them, in the
        /// order `screen` lists them); false when there is none.</summary>
        public static bool Click(string name, int nth = 1)
        {
            var button = Object.FindObjectsByType<Button>().Where(b => b.name == name && b.IsActive() && b.IsInteractable()).Skip(nth - 1).FirstOrDefault();
            if (button == null) return false;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(button.gameObject);
            // As the event system does, an exception in a click handler is logged, not thrown.
            try { button.onClick.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            Frame();
            return true;
        }

        /// <summary>Moves the active slider of that name to a value, as dragging it would.</summary>
        public static bool Slide(string name, float value)
        {
            var slider = Object.FindObjectsByType<Slider>().FirstOrDefault(s => s.name == name && s.IsActive() && s.IsInteractable());
            if (slider == null) return false;
            slider.value = value;
            Frame();
            return true;
        }

        private static bool Visible(Component c)
        {
            foreach (var g in c.GetComponentsInParent<CanvasGroup>()) if (g.alpha <= 0.01f) return false;
            return !(c is Graphic graphic) || graphic.color.a > 0.01f;
        }

        /// <summary>The visible texts, then the start's report.</summary>
        public static void Screen(TextWriter output)
        {
            foreach (var text in Object.FindObjectsByType<TMP_Text>())
                if (!string.IsNullOrWhiteSpace(text.text) && text.enabled && Visible(text))
                    output.WriteLine("  [" + text.name + "] " + (text.richText ? System.Text.RegularExpressions.Regex.Replace(text.text, "<[^>]*>", "") : text.text).Replace("\n", " / "));
            foreach (var button in Object.FindObjectsByType<Button>())
                if (button.IsActive() && Visible(button))
                    output.WriteLine("  <button " + button.name + (button.IsInteractable() ? "" : ", off") + ">");
            ScreenReport?.Invoke(output);
        }

        /// <summary>Runs one typed command; false once the program should end.</summary>
        public static bool Execute(string line, TextWriter output)
        {
            var parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#")) return true;
            float F(int i) => float.Parse(parts[i], CultureInfo.InvariantCulture);
            try
            {
                switch (parts[0].ToLowerInvariant())
                {
                    case "press": Press(parts[1]); break;
                    case "hold": Hold(parts[1], new Vector2(F(2), F(3)), F(4)); break;
                    case "key": Key(parts[1]); break;
                    case "click":
                        var words = parts.Skip(1).ToList();
                        int nth = 1;
                        if (words.Count > 1 && int.TryParse(words[words.Count - 1], out nth)) words.RemoveAt(words.Count - 1);
                        else nth = 1;
                        if (!Click(string.Join(" ", words), nth)) output.WriteLine("no active button " + string.Join(" ", words));
                        break;
                    case "wait": Wait(F(1)); break;
                    case "slide": if (!Slide(parts[1], F(2))) output.WriteLine("no active slider " + parts[1]); break;
                    case "screen": Screen(output); break;
                    case "gamepad": Gamepad.Connect(parts.Length < 2 || parts[1] != "off"); break;
                    case "quit": Application.Quit(); break;
                    default: output.WriteLine("unknown command: " + parts[0] + " (press, hold, key, click, slide, wait, screen, gamepad, quit)"); break;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                output.WriteLine("error: " + e.Message);
            }
            return !Application.QuitRequested;
        }

        public static void Run(TextReader input, TextWriter output)
        {
            string line;
            while (!Application.QuitRequested && (line = input.ReadLine()) != null)
            {
                output.WriteLine("> " + line);
                if (!Execute(line, output)) break;
            }
            output.WriteLine("bye");
        }
    }
}
