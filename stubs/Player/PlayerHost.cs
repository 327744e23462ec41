// Stand-in for the Unity player: loads a scene by name, runs frames and feeds them input from script commands.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TorbeDor.Player
{
    /// <summary>
    /// Frames advance only when a script command runs them, and all input comes from those
    /// commands, unlike the Unity player, which runs frames on its own clock and reads real
    /// devices.
    /// </summary>
    internal sealed class PlayerHost
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly bool touch;
        internal bool Quit { get; private set; }

        PlayerHost(bool touch) => this.touch = touch;

        /// <summary>Resets the engine, hands the game its command line (switches; `--api URL` is kept for the scenes), loads SCENE and runs its first frame.</summary>
        internal static PlayerHost Start(string scene, bool touch = false, params string[] switches)
        {
            int api = Array.IndexOf(switches, "--api");
            Scenes.Api = api >= 0 && api + 1 < switches.Length ? switches[api + 1] : null;
            if (api >= 0) switches = switches.Where((_, i) => i != api && i != api + 1).ToArray();
            // The game's Environment.GetCommandLineArgs then yields "Player", the scene name and
            // the remaining switches instead of the process's own arguments, with the --api pair
            // taken out.
            typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new[] { "Player", scene }.Concat(switches).ToArray());
            if (!Scenes.All.ContainsKey(scene)) throw new ArgumentException("unknown scene: " + scene);
            EngineLoop.Reset();
            EngineLoop.Scenes.Clear();
            EngineLoop.Scenes.UnionWith(Scenes.All.Keys);
            EngineLoop.BuildScene = name => Scenes.All[name]();
            InputState.TouchEnabled = touch;
            EngineLoop.Load(scene);
            EngineLoop.Frame();
            return new PlayerHost(touch);
        }

        internal void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineLoop.Frame();
        }

        /// <summary>Runs one script line; returns what it prints (empty when nothing).</summary>
        internal string Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line[0] == '#') return "";
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line[..space], rest = space < 0 ? "" : line[(space + 1)..].Trim();
            string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float F(int i) => float.Parse(a[i], Inv);
            int N(int i) => int.Parse(a[i], Inv);
            try
            {
                switch (command)
                {
                    case "wait": Frames(N(0)); return "";
                    case "press": Key(a[0], 1); EngineLoop.Frame(); return "";
                    case "hold": Key(a[0], N(1)); return "";
                    case "click":
                        var entry = GUIHost.Screen.FirstOrDefault(e => Has(e.Text, rest) || Has(e.Tooltip, rest));
                        if (entry == null) return "error: nothing on screen reads " + rest;
                        Click(entry.Rect.center); return "";
                    case "clickat": Click(new Vector2(F(0), F(1))); return "";
                    case "lmb": Button(0, N(0)); return "";
                    case "rmb": Button(1, N(0)); return "";
                    case "look":
                        for (int i = N(2); i > 0; i--) { InputState.SetMouseDelta(new Vector2(F(0), F(1))); EngineLoop.Frame(); }
                        return "";
                    case "wheel": InputState.SetScroll(new Vector2(0, F(0))); EngineLoop.Frame(); return "";
                    case "type": GUIHost.Type(rest); EngineLoop.Frame(); return "";
                    case "tap" when touch:
                        Finger(new Vector2(F(0), F(1)), true); Finger(new Vector2(F(0), F(1)), false); return "";
                    case "drag" when touch:
                        Vector2 from = new Vector2(F(0), F(1)), to = new Vector2(F(2), F(3));
                        int steps = Math.Max(1, N(4));
                        for (int i = 0; i <= steps; i++) Finger(Vector2.Lerp(from, to, (float)i / steps), true);
                        Finger(to, false); return "";
                    case "pinch" when touch:
                        Vector2 centre = new Vector2(F(0), F(1));
                        int frames = Math.Max(1, N(4));
                        for (int i = 0; i <= frames + 1; i++)
                        {
                            Vector2 half = new Vector2(Mathf.Lerp(F(2), F(3), (float)Math.Min(i, frames) / frames) / 2, 0);
                            Finger(centre - half, i <= frames, 1, false);
                            Finger(centre + half, i <= frames);
                        }
                        return "";
                    case "tap": case "drag": case "pinch": return "error: " + command + " needs --touch";
                    case "screen": return Screen();
                    case "find":
                        var found = EngineLoop.Objects.FirstOrDefault(o => o.name == rest && o.activeInHierarchy)
                            ?? EngineLoop.Objects.FirstOrDefault(o => o.name == rest);
                        if (found == null) return "none";
                        Vector3 p = found.transform.position;
                        return string.Format(Inv, "{0:0.###} {1:0.###} {2:0.###}", p.x, p.y, p.z);
                    case "quit": Quit = true; return "";
                    default: return "error: unknown command: " + line;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                return "error: bad arguments: " + line;
            }
        }

        static bool Has(string text, string part) => text != null && text.Contains(part, StringComparison.Ordinal);

        /// <summary>The last frame's recorded labels, buttons and fields, one a line: kind, text (tooltip), rect.</summary>
        internal string Screen()
        {
            var s = new StringBuilder();
            foreach (var e in GUIHost.Screen)
            {
                s.Append(e.Kind).Append(" \"").Append(e.Text).Append('"');
                if (!string.IsNullOrEmpty(e.Tooltip)) s.Append(" (").Append(e.Tooltip).Append(')');
                s.AppendFormat(Inv, " {0:0.#} {1:0.#} {2:0.#} {3:0.#}\n", e.Rect.x, e.Rect.y, e.Rect.width, e.Rect.height);
            }
            return s.ToString().TrimEnd('\n');
        }

        void Key(string key, int frames)
        {
            InputState.SetKey(key, true);
            Frames(frames);
            InputState.SetKey(key, false);
        }

        void Button(int button, int frames)
        {
            InputState.SetMouseButton(button, true);
            Frames(frames);
            InputState.SetMouseButton(button, false);
        }

        /// <summary>A mouse click: the left button goes down in the frame of the GUI's MouseDown/MouseUp and up in the next one.</summary>
        void Click(Vector2 gui)
        {
            InputState.SetMousePosition(new Vector2(gui.x, UnityEngine.Screen.height - gui.y));
            InputState.SetMouseButton(0, true);
            GUIHost.QueueClick(gui);
            EngineLoop.Frame();
            InputState.SetMouseButton(0, false);
            EngineLoop.Frame();
        }

        void Finger(Vector2 gui, bool down, int id = 0, bool frame = true)
        {
            InputState.SetTouch(id, new Vector2(gui.x, UnityEngine.Screen.height - gui.y), down);
            if (frame) EngineLoop.Frame();
        }
    }
}
