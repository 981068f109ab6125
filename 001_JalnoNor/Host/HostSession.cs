using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace JalnoNor.Host
{
    /// <summary>
    /// Plays the engine's part: starts the loop with a GameObject holding TestSceneSetup, then runs a user's
    /// actions one a line (click, set, key, keydown, keyup, type, mouse, press, release, drag, scroll, pick, drop, frames,
    /// dump, quit; # starts a comment).
    /// </summary>
    public class HostSession
    {
        /// <summary>Frames run after each action, so the program reacts before the next one.</summary>
        public int FramesAfterAction = 3;

        /// <summary>Actions that failed (unknown command, element not found, refused click).</summary>
        public int FailedActions { get; private set; }

        /// <summary>Where dump and the host's own messages go.</summary>
        public TextWriter Output = Console.Out;

        /// <summary>Starts the loop and builds the program (the scene's content, built again when the scene reloads); runs a few frames so every Start has run.</summary>
        public void Start()
        {
            EngineLoop.Start();
            UnityEngine.SceneManagement.SceneManager.SetContent(() => new GameObject("TestSceneSetup").AddComponent<TestSceneSetup>());
            EngineLoop.RunFrames(FramesAfterAction);
        }

        /// <summary>
        /// Runs the actions in order; stops once the program quit (a quit action it let through, or its own
        /// Exit). False when an action failed.
        /// </summary>
        public bool Run(IEnumerable<string> lines)
        {
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                bool ok;
                try { ok = Do(line); }
                catch (Exception ex)
                {
                    Output.WriteLine("[Host] '" + line + "' threw " + ex.GetType().Name + ": " + ex.Message);
                    ok = false;
                }
                if (!ok)
                {
                    FailedActions++;
                    Output.WriteLine("[Host] action failed: " + line);
                }
                if (Application.QuitRequested) break;
                EngineLoop.RunFrames(FramesAfterAction);
            }
            return FailedActions == 0;
        }

        private bool Do(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "click":
                {
                    VisualElement e = Find(Unquote(rest));
                    return e != null && UserActions.Click(e);
                }
                case "set":
                {
                    VisualElement e = Find(FirstArg(rest, out string value));
                    if (e == null) return false;
                    UserActions.SetValue(UserActions.FieldLabelled(e), value);
                    return true;
                }
                case "key":
                    return PressKey(rest);
                case "keydown":
                case "keyup":
                    return HoldKey(rest, verb == "keydown");
                case "type":
                    foreach (char c in Unquote(rest)) UserActions.Key(KeyCode.None, c);
                    return true;
                case "mouse":
                {
                    float[] p = Numbers(rest);
                    MovePointer(new Vector2(p[0], p[1]));
                    return true;
                }
                case "press":
                case "release":
                    PointerButton(rest.Length == 0 ? 0 : int.Parse(rest, CultureInfo.InvariantCulture), verb == "press");
                    return true;
                case "drag":
                    Drag(Numbers(rest));
                    return true;
                case "scroll":
                {
                    float dy = Numbers(rest)[0];
                    Input.Scroll(new Vector2(0f, dy));
                    Mouse.current?.Scroll(new Vector2(0f, dy));
                    UserActions.Wheel(Input.mousePosition, dy);
                    return true;
                }
                case "pick":
                    StandaloneFileBrowser.QueueAnswer(SplitPaths(rest));
                    return true;
                case "drop":
                    return CWDragDropReceiver.Deliver(SplitPaths(rest));
                case "frames":
                    EngineLoop.RunFrames(int.Parse(rest, CultureInfo.InvariantCulture));
                    return true;
                case "quit":
                    // As closing the window: the program may hold the quit back to ask first.
                    Application.Quit();
                    if (!Application.QuitRequested) Output.WriteLine("[Host] the program held the quit back");
                    return true;
                case "dump":
                {
                    VisualElement e = rest.Length == 0 ? MainRoot() : Find(rest);
                    if (e == null) return false;
                    Output.Write(UserActions.Dump(e));
                    return true;
                }
            }
            Output.WriteLine("[Host] unknown action: " + verb);
            return false;
        }

        /// <summary>The main document's root (the one built from PaintTool), else the first document's.</summary>
        public static VisualElement MainRoot()
        {
            UIDocument[] docs = UnityEngine.Object.FindObjectsOfType<UIDocument>(true);
            foreach (UIDocument d in docs)
                if (d.gameObject.name == "PaintToolUI") return d.rootVisualElement;
            return docs.Length > 0 ? docs[0].rootVisualElement : null;
        }

        /// <summary>
        /// The element of that name in the main document, else in any other document; else the displayed element on top
        /// whose text, label or tooltip it is; "PARENT/TEXT" looks by name, then by text, inside the element named PARENT.
        /// Null (and said) when none.
        /// </summary>
        public VisualElement Find(string name)
        {
            VisualElement e = FindNamed(name) ?? UserActions.FindByText(null, name);
            int cut = name.IndexOf('/');
            if (e == null && cut > 0)
            {
                VisualElement parent = FindNamed(name.Substring(0, cut));
                string inner = name.Substring(cut + 1);
                if (parent != null) e = parent.Q(inner) ?? UserActions.FindByText(parent, inner);
            }
            if (e == null) Output.WriteLine("[Host] no element named or reading '" + name + "'");
            return e;
        }

        private static VisualElement FindNamed(string name)
        {
            VisualElement e = MainRoot()?.Q(name);
            if (e == null)
                foreach (UIDocument d in UnityEngine.Object.FindObjectsOfType<UIDocument>(true))
                    if ((e = d.rootVisualElement.Q(name)) != null) break;
            return e;
        }

        /// <summary>
        /// Presses a key or chord ("ctrl+shift+s": ctrl, shift, alt, cmd held around the last key) in the Input System,
        /// the legacy Input and the UI's key events for one frame, then releases it.
        /// </summary>
        private bool PressKey(string chord)
        {
            string[] parts = chord.Split('+');
            var mods = new List<(Key key, KeyCode code)>();
            bool shift = false, ctrl = false, alt = false, cmd = false;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                switch (parts[i].Trim().ToLowerInvariant())
                {
                    case "ctrl": case "control": ctrl = true; mods.Add((Key.LeftCtrl, KeyCode.LeftControl)); break;
                    case "shift": shift = true; mods.Add((Key.LeftShift, KeyCode.LeftShift)); break;
                    case "alt": alt = true; mods.Add((Key.LeftAlt, KeyCode.LeftAlt)); break;
                    case "cmd": case "command": case "meta": cmd = true; mods.Add((Key.LeftMeta, KeyCode.LeftCommand)); break;
                    default:
                        Output.WriteLine("[Host] unknown modifier '" + parts[i] + "'");
                        return false;
                }
            }
            if (!ParseKey(parts[parts.Length - 1].Trim(), out Key key, out bool isKey, out KeyCode code, out bool isCode)) return false;
            foreach ((Key k, KeyCode c) in mods) { Keyboard.current?.Press(k); Input.PressKey(c); }
            if (isKey) Keyboard.current?.Press(key);
            if (isCode) Input.PressKey(code);
            if (isCode) UserActions.Key(code, '\0', shift, ctrl, alt, cmd);
            EngineLoop.Frame();
            if (isKey) Keyboard.current?.Release(key);
            if (isCode) Input.ReleaseKey(code);
            foreach ((Key k, KeyCode c) in mods) { Keyboard.current?.Release(k); Input.ReleaseKey(c); }
            EngineLoop.Frame();
            return true;
        }

        /// <summary>
        /// Holds a key down (or lets it go) in the Input System and the legacy Input until the matching keyup; ctrl,
        /// shift, alt and cmd hold the left one.
        /// </summary>
        private bool HoldKey(string name, bool down)
        {
            Key key;
            KeyCode code;
            bool isKey = true, isCode = true;
            switch (name.ToLowerInvariant())
            {
                case "ctrl": key = Key.LeftCtrl; code = KeyCode.LeftControl; break;
                case "shift": key = Key.LeftShift; code = KeyCode.LeftShift; break;
                case "alt": key = Key.LeftAlt; code = KeyCode.LeftAlt; break;
                case "cmd": key = Key.LeftMeta; code = KeyCode.LeftCommand; break;
                default:
                    if (!ParseKey(name, out key, out isKey, out code, out isCode)) return false;
                    break;
            }
            if (isKey) { if (down) Keyboard.current?.Press(key); else Keyboard.current?.Release(key); }
            if (isCode) { if (down) Input.PressKey(code); else Input.ReleaseKey(code); }
            return true;
        }

        /// <summary>The Input System key and legacy KeyCode of a name (either enum's name, or a digit); false (and said) when neither.</summary>
        private bool ParseKey(string name, out Key key, out bool isKey, out KeyCode code, out bool isCode)
        {
            bool digit = name.Length == 1 && char.IsDigit(name[0]);
            bool named = digit || name.Length > 0 && char.IsLetter(name[0]);
            isKey = Enum.TryParse(digit ? "Digit" + name : name, true, out key) && named;
            isCode = Enum.TryParse(digit ? "Alpha" + name : name, true, out code) && named;
            if (!isKey && !isCode) Output.WriteLine("[Host] unknown key '" + name + "'");
            return isKey || isCode;
        }

        /// <summary>Moves the pointer to screen pixels (origin bottom-left) in the legacy Input, the Input System's mouse and the UI.</summary>
        private static void MovePointer(Vector2 screen)
        {
            Input.mousePosition = screen;
            Mouse.current?.Move(screen);
            UserActions.PointerMove(screen);
        }

        /// <summary>Holds or lets go mouse button 0 left, 1 right, 2 middle, in the legacy Input, the Input System's mouse and the UI.</summary>
        private static void PointerButton(int button, bool down)
        {
            if (down) { Input.PressMouseButton(button); Mouse.current?.Press(button); }
            else { Input.ReleaseMouseButton(button); Mouse.current?.Release(button); }
            UserActions.PointerButton(Input.mousePosition, button, down);
        }

        /// <summary>One stroke: to X1 Y1, left button down, to X2 Y2 in STEPS steps (default 10) a frame each, button up.</summary>
        private static void Drag(float[] p)
        {
            var from = new Vector2(p[0], p[1]);
            var to = new Vector2(p[2], p[3]);
            int steps = p.Length > 4 ? Mathf.Max(1, (int)p[4]) : 10;
            MovePointer(from);
            EngineLoop.Frame();
            PointerButton(0, true);
            EngineLoop.Frame();
            for (int i = 1; i <= steps; i++)
            {
                MovePointer(Vector2.Lerp(from, to, i / (float)steps));
                EngineLoop.Frame();
            }
            PointerButton(0, false);
            EngineLoop.Frame();
        }

        private static float[] Numbers(string text)
        {
            string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var values = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++) values[i] = float.Parse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture);
            return values;
        }

        /// <summary>The first argument (in double quotes it may hold spaces) and what follows it, unquoted.</summary>
        private static string FirstArg(string text, out string rest)
        {
            int end;
            if (text.StartsWith("\""))
            {
                end = text.IndexOf('"', 1);
                if (end < 0) end = text.Length;
                rest = end + 1 < text.Length ? Unquote(text.Substring(end + 1).Trim()) : "";
                return text.Substring(1, end - 1);
            }
            end = text.IndexOf(' ');
            rest = end < 0 ? "" : Unquote(text.Substring(end + 1).Trim());
            return end < 0 ? text : text.Substring(0, end);
        }

        private static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

        /// <summary>Paths split at spaces; a path in double quotes may hold spaces.</summary>
        private static string[] SplitPaths(string text)
        {
            var paths = new List<string>();
            for (int i = 0; i < text.Length;)
            {
                if (text[i] == ' ') { i++; continue; }
                int end;
                if (text[i] == '"')
                {
                    end = text.IndexOf('"', i + 1);
                    if (end < 0) end = text.Length;
                    paths.Add(text.Substring(i + 1, end - i - 1));
                    i = end + 1;
                    continue;
                }
                end = text.IndexOf(' ', i);
                if (end < 0) end = text.Length;
                paths.Add(text.Substring(i, end - i));
                i = end;
            }
            return paths.ToArray();
        }
    }
}
