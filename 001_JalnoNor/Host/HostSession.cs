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
    /// actions one a line (click, set, key, pick, drop, frames, dump, quit; # starts a comment).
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
                    VisualElement e = Find(rest);
                    return e != null && UserActions.Click(e);
                }
                case "set":
                {
                    int cut = rest.IndexOf(' ');
                    VisualElement e = Find(cut < 0 ? rest : rest.Substring(0, cut));
                    if (e == null) return false;
                    UserActions.SetValue(e, cut < 0 ? "" : rest.Substring(cut + 1));
                    return true;
                }
                case "key":
                    return PressKey(rest);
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

        /// <summary>The element of that name in the main document, else in any other document; null (and said) when none.</summary>
        public VisualElement Find(string name)
        {
            VisualElement e = MainRoot()?.Q(name);
            if (e == null)
                foreach (UIDocument d in UnityEngine.Object.FindObjectsOfType<UIDocument>(true))
                    if ((e = d.rootVisualElement.Q(name)) != null) break;
            if (e == null) Output.WriteLine("[Host] no element named '" + name + "'");
            return e;
        }

        /// <summary>Presses a key in the Input System and the legacy Input for one frame, then releases it.</summary>
        private bool PressKey(string name)
        {
            bool isKey = Enum.TryParse(name, true, out Key key);
            bool isCode = Enum.TryParse(name, true, out KeyCode code);
            if (!isKey && !isCode)
            {
                Output.WriteLine("[Host] unknown key '" + name + "'");
                return false;
            }
            if (isKey) Keyboard.current?.Press(key);
            if (isCode) Input.PressKey(code);
            if (isCode) UserActions.Key(code);
            EngineLoop.Frame();
            if (isKey) Keyboard.current?.Release(key);
            if (isCode) Input.ReleaseKey(code);
            EngineLoop.Frame();
            return true;
        }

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
