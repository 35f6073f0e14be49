// The host: plays the Unity player's part for the game's scripts. It registers the build scenes (Scenes.cs),
// runs the RuntimeInitializeOnLoad hooks, loads "Boot" (or the scene named as the first argument), runs frames and
// reads a script of commands from standard input, one a line (see README.md).
using System;
using System.IO;
using System.Linq;
using Game.Controllers;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Scenes are registered before Start, which is given a scene name to load.
            Scenes.RegisterAll();
            // The game's script assembly is found through RunFlowController's type; running with
            // the argument Game, for example, starts in that scene instead.
            EngineLoop.Start(typeof(RunFlowController).Assembly, args.Length > 0 ? args[0] : "Boot");
            // One frame runs before the first command is read, so the starting scene has had a
            // frame even when standard input is empty.
            EngineLoop.Frame();
            bool any = false;
            string line;
            // QuitRequested is checked before ReadLine, so no further line is consumed once the
            // game asks to quit; a null line means standard input has ended.
            while (!EngineLoop.QuitRequested && (line = Console.In.ReadLine()) != null)
            {
                any |= Run(line.Trim());
            }

            // With no commands at all, for example when input is empty or holds only comments, 120
            // frames still run; Wait stops early on quit.
            if (!any)
            {
                Wait(120);
            }

            EngineLoop.Shutdown();
            return 0;
        }

        /// <summary>
        /// Returns true for every non-blank, non-comment line, unknown commands included, which is
        /// what makes Main skip its fallback wait; Main has already trimmed the line.
        /// </summary>
        private static bool Run(string line)
        {
            if (line.Length == 0 || line.StartsWith("#"))
            {
                return false;
            }

            Console.WriteLine("> " + line);
            // Only the first space splits: "mouse 320 240" gives the command "mouse" and the
            // argument "320 240"; a bare command gets an empty argument.
            string[] parts = line.Split(' ', 2);
            string argument = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "wait":
                    // int.Parse throws on a missing or non-numeric count and nothing here catches
                    // it, so a bare "wait" ends the program with an exception.
                    Wait(int.Parse(argument));
                    break;
                case "press":
                    // The key is held for exactly one frame and released without a further frame,
                    // so the release is seen at the next frame a later command runs.
                    Input.SetKey(Key(argument), true);
                    EngineLoop.Frame();
                    Input.SetKey(Key(argument), false);
                    break;
                case "down":
                    // Unlike press, down and up run no frame; the key stays held across later
                    // commands until a matching up.
                    Input.SetKey(Key(argument), true);
                    break;
                case "up":
                    Input.SetKey(Key(argument), false);
                    break;
                case "click":
                    EngineLoop.Click(argument);
                    EngineLoop.Frame();
                    break;
                case "mouse":
                    // The two numbers need exactly one space between them, since a doubled space
                    // yields an empty string that float.Parse rejects; "mouse 320 240" sets (320,
                    // 240, 0).
                    float[] xy = argument.Split(' ').Select(float.Parse).ToArray();
                    Input.SetMousePosition(new Vector3(xy[0], xy[1], 0f));
                    break;
                case "load":
                    UnityEngine.SceneManagement.SceneManager.LoadScene(argument);
                    EngineLoop.Frame();
                    break;
                case "screen":
                    PrintScreen(Console.Out);
                    break;
                case "view":
                    PrintView(Console.Out);
                    break;
                case "resolution":
                    // "resolution 1280 720" sets a 1280x720 windowed size, then one frame runs.
                    int[] size = argument.Split(' ').Select(int.Parse).ToArray();
                    Screen.SetResolution(size[0], size[1], false);
                    EngineLoop.Frame();
                    break;
                default:
                    Console.WriteLine("[host] unknown command: " + line);
                    break;
            }

            return true;
        }

        private static void Wait(int frames)
        {
            // A count of zero or less runs no frame.
            for (int i = 0; i < frames && !EngineLoop.QuitRequested; i++)
            {
                EngineLoop.Frame();
            }
        }

        /// <summary>
        /// Names match KeyCode members regardless of case, so "space" gives KeyCode.Space; an
        /// unknown name throws ArgumentException.
        /// </summary>
        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        public static void PrintScreen(TextWriter output)
        {
            output.WriteLine("--- screen: " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + " ---");
            foreach (string text in GUI.DrawnText)
            {
                output.WriteLine(text);
            }

            // This overload leaves out objects not active in the hierarchy, and the order is not
            // fixed.
            foreach (UnityEngine.UI.Graphic graphic in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Graphic>(FindObjectsSortMode.None))
            {
                // Graphics that are neither UI Text nor TMP_Text give null and are skipped, as are
                // disabled or blank texts.
                string text = graphic is UnityEngine.UI.Text uiText ? uiText.text : graphic is TMPro.TMP_Text tmp ? tmp.text : null;
                if (graphic.enabled && !string.IsNullOrWhiteSpace(text))
                {
                    output.WriteLine(text);
                }
            }

            output.WriteLine("lines drawn: " + EngineLoop.LinesDrawn.Count);
            output.WriteLine("--- end ---");
        }

        // What the cameras would render: the screen size, each enabled camera's viewport rect and depth, and the
        // visible sprites (name, world position, alpha; same-named ones counted).
        public static void PrintView(TextWriter output)
        {
            output.WriteLine($"--- view: {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name} {Screen.width}x{Screen.height} ---");
            foreach (Camera camera in Camera.allCameras)
            {
                Rect r = camera.rect;
                output.WriteLine($"camera {camera.name} rect ({r.x:0.000}, {r.y:0.000}, {r.width:0.000}, {r.height:0.000}) depth {camera.depth}");
            }

            SpriteRenderer[] sprites = UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None);
            // Disabled renderers and those without a sprite are left out; three sprites named
            // Bullet print only "sprites Bullet x3", with no position or alpha.
            foreach (IGrouping<string, SpriteRenderer> group in sprites.Where(s => s.enabled && s.sprite != null).GroupBy(s => s.name))
            {
                Vector3 p = group.First().transform.position;
                output.WriteLine(group.Count() > 1
                    ? $"sprites {group.Key} x{group.Count()}"
                    : $"sprite {group.Key} at ({p.x:0.000}, {p.y:0.000}) alpha {group.First().color.a:0.000}");
            }

            output.WriteLine("--- end ---");
        }
    }
}
