/*
 * Runs the demo without a display by turning lines of standard input into engine frames. Main
 * registers the scenes using flags found in the command line, loads scene 0, runs one frame, and
 * then reads commands until input ends or a line says quit. Run dispatches on the first word.
 * Input commands set simulated key, mouse or touch state on Host and follow each change with
 * Frame. Button and toggle commands act on UI components directly. The parsing helpers throw
 * FormatException, which Main catches for each line and prints, so a malformed command does not
 * end the session. Status prints a snapshot of bake, lightmap, sun, UI, selection and camera
 * state.
 */
using System;
using System.Globalization;
using System.Linq;
using RuntimeLightbaker.Bake;
using RuntimeLightbaker.Demo;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DemoPlayer
{
    /// <summary>
    /// The player's part for the demo: registers the scenes, loads scene 0, then runs frames and
    /// reads typed commands from standard input, one a line.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each Frame advances the engine clock by this fixed step, so 60 frames always make one
        /// simulated second, however long they take in real time.
        /// </summary>
        const float Dt = 1f / 60f;

        public static int Main(string[] args)
        {
            // The flags match only as exact, whole arguments; they may appear anywhere in args.
            DemoScenes.Register(args.Contains("--chunks"), args.Contains("--mobile"));
            SceneManager.LoadScene(0, LoadSceneMode.Single);
            // This single frame lets scene 0's behaviours get Start and a first Update before the
            // first command is read.
            Frame();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Null separators split on any whitespace, and RemoveEmptyEntries drops runs of
                // it, so "click   10 20" gives ["click", "10", "20"].
                string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#")) continue;
                if (w[0] == "quit") break;
                // Only FormatException is caught here; any other exception leaves Main.
                try { Run(w); }
                catch (FormatException e) { Console.WriteLine("error: " + e.Message); }
            }
            return 0;
        }

        static void Run(string[] w)
        {
            switch (w[0])
            {
                case "frames":
                    // Int rejects negative counts, so "frames 0" runs nothing and "frames -3"
                    // prints an error.
                    for (int i = Int(w, 1); i > 0; i--) Frame();
                    break;
                case "key":
                    // The key is down for exactly one frame and up again in the next, which takes
                    // two frames in total.
                    Host.PressKey(Key(w));
                    Frame();
                    Host.SetKey(Key(w), false);
                    Frame();
                    break;
                case "hold":
                case "release":
                    // Hold and release change state for one frame only, so a held key stays down
                    // across later commands until a release.
                    Host.SetKey(Key(w), w[0] == "hold");
                    Frame();
                    break;
                case "mouse":
                    Host.SetMousePosition(Point(w, 1));
                    Frame();
                    break;
                // The pointer moves in its own frame before the press, so hover, press and release
                // each land in a separate frame, three in all.
                case "click":
                    Host.SetMousePosition(Point(w, 1));
                    Frame();
                    Host.SetMouseButton(0, true);
                    Frame();
                    Host.SetMouseButton(0, false);
                    Frame();
                    break;
                // The drag covers ten evenly spaced steps while the button is down. For example,
                // from (0, 0) to (100, 50) the pointer visits (10, 5), (20, 10) and so on, up to
                // exactly (100, 50) at i = 10. The whole drag takes 13 frames.
                case "drag":
                    Vector3 from = Point(w, 1), to = Point(w, 3);
                    Host.SetMousePosition(from);
                    Frame();
                    Host.SetMouseButton(0, true);
                    Frame();
                    for (int i = 1; i <= 10; i++)
                    {
                        Host.SetMousePosition(Vector3.Lerp(from, to, i / 10f));
                        Frame();
                    }
                    Host.SetMouseButton(0, false);
                    Frame();
                    break;
                case "tap":
                    Vector3 p = Point(w, 1);
                    // The Began and Ended phases of the same finger at the same point are sent in
                    // consecutive frames.
                    Host.SetTouches(new Touch { fingerId = 0, position = p, phase = TouchPhase.Began, tapCount = 1 });
                    Frame();
                    Host.SetTouches(new Touch { fingerId = 0, position = p, phase = TouchPhase.Ended, tapCount = 1 });
                    Frame();
                    break;
                case "button":
                    var button = Find<Button>(w);
                    // onClick is invoked directly, so the button's position on screen plays no
                    // part, and no frame runs if no button was found.
                    if (button != null) { button.onClick.Invoke(); Frame(); }
                    break;
                case "toggle":
                    var toggle = Find<Toggle>(w);
                    // A toggle's value is flipped in place rather than by a simulated click.
                    if (toggle != null) { toggle.isOn = !toggle.isOn; Frame(); }
                    break;
                case "status":
                    Status();
                    break;
                default:
                    Console.WriteLine($"error: unknown command '{w[0]}' (frames, key, hold, release, mouse, click, drag, tap, button, toggle, status, quit)");
                    break;
            }
        }

        static void Frame()
        {
            Host.Frame(Dt);
            // Bake workers run on threads: give them the time a real frame would.
            System.Threading.Thread.Sleep(1);
        }

        static int Int(string[] w, int i)
        {
            // The check rejects a missing argument, a non-numeric one, or a negative one. The
            // invariant culture keeps parsing the same in every locale.
            if (w.Length <= i || !int.TryParse(w[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) || v < 0)
                throw new FormatException($"'{w[0]}' needs a whole number at argument {i}");
            return v;
        }

        /// <summary>
        /// Two consecutive floats are read starting at index i, and z is always 0. Drag reads its
        /// start at 1 and its end at 3.
        /// </summary>
        static Vector3 Point(string[] w, int i)
        {
            float[] xy = new float[2];
            for (int k = 0; k < 2; k++)
                if (w.Length <= i + k || !float.TryParse(w[i + k], NumberStyles.Float, CultureInfo.InvariantCulture, out xy[k]))
                    throw new FormatException($"'{w[0]}' needs screen coordinates (numbers) at argument {i + k}");
            return new Vector3(xy[0], xy[1], 0f);
        }

        static KeyCode Key(string[] w)
        {
            // Names match without regard to case. Purely numeric text is refused because
            // Enum.TryParse would otherwise accept a number such as "32" as a KeyCode value.
            if (w.Length < 2 || !Enum.TryParse(w[1], true, out KeyCode key) || int.TryParse(w[1], out _))
                throw new FormatException($"'{w[0]}' needs a key name (e.g. Space, Return, UpArrow, F, Z, LeftControl)");
            return key;
        }

        static T Find<T>(string[] w) where T : Component
        {
            if (w.Length < 2) throw new FormatException($"'{w[0]}' needs an element name");
            // Every word after the command is rejoined with single spaces, so "button Bake  Now"
            // searches for "Bake Now".
            string name = string.Join(" ", w, 1, w.Length - 1);
            // Only active components are searched, in no set order, so the first of several
            // objects with the same name wins.
            var found = Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => c.name == name);
            if (found == null) Console.WriteLine($"error: no active {typeof(T).Name} named '{name}'");
            return found;
        }

        static string V(Vector3 v) => $"({v.x:F1}, {v.y:F1}, {v.z:F1})";

        /// <summary>
        /// Each section prints only when its object exists, so the output shrinks in scene 0 or in
        /// layouts without some parts.
        /// </summary>
        static void Status()
        {
            Console.WriteLine($"== frame {Time.frameCount}, t={Time.time:F2}s");
            var orch = Object.FindFirstObjectByType<BakeOrchestrator>();
            if (orch != null)
                Console.WriteLine($"bake: {(orch.IsDone ? "done" : "baking")}, baseline {orch.BaselineBakeProgress:P0}, refinement {orch.RefinementBakeProgress:P0}, " +
                                  $"pending roots: {orch.PendingBaselineRoots} baseline / {orch.PendingRefineRoots} refine, " +
                                  $"roots {orch.Roots.Count}, show lightmaps {orch.showLightmaps}");
            // Inactive roots are included here, so hidden chunks count along with shown ones.
            var chunks = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(t => t.parent == null && t.name.StartsWith("TownChunk_")).ToArray();
            if (chunks.Length > 0)
                Console.WriteLine($"chunks: {chunks.Length} ({chunks.Count(t => t.gameObject.activeSelf)} shown, {chunks.Count(t => !t.gameObject.activeSelf)} hidden)");
            // A null lightmaps array counts as zero slots. Pages count only the slots that hold a
            // colour texture, and only active renderers with lightmapIndex 0 or higher count as
            // using one.
            var maps = LightmapSettings.lightmaps ?? new LightmapData[0];
            var renderers = Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
            Console.WriteLine($"lightmaps: {maps.Count(m => m != null && m.lightmapColor != null)} pages in {maps.Length} slots, " +
                              $"{renderers.Count(r => r.lightmapIndex >= 0)} of {renderers.Length} renderers use them");
            var sun = RenderSettings.sun;
            if (sun != null)
                Console.WriteLine($"sun: {(sun.enabled ? "on" : "off")}, shadows {sun.shadows}, direction {V(sun.transform.forward)}, " +
                                  $"intensity {sun.intensity:F2}, colour {sun.color}");
            var loader = Object.FindFirstObjectByType<RLBDemoBakeLoaderUI>();
            if (loader != null)
                Console.WriteLine($"loader: alpha {loader.GetComponent<CanvasGroup>().alpha:F2}, " +
                                  $"percent '{loader.progressLabel?.text}', phase '{loader.phaseLabel?.text}', ring {loader.progressRing?.fillAmount:F2}");
            var switcher = Object.FindFirstObjectByType<RLBDemoProfileSwitcher>();
            if (switcher != null)
                Console.WriteLine($"profile: row {switcher.SelectedIndex} '{switcher.SelectedProfile?.name}' highlighted, " +
                                  $"progressive {(switcher.progressiveModeToggle != null && switcher.progressiveModeToggle.isOn ? "on" : "off")}");
            var platform = Object.FindFirstObjectByType<RLBDemoPlatformUI>();
            if (platform != null)
                Console.WriteLine($"ui: {(platform.mobileContainer != null && platform.mobileContainer.activeSelf ? "mobile" : "desktop")} layout");
            var sel = RLBDemoSelectionOutline.Selected;
            var cam = Camera.main;
            if (sel == null) Console.WriteLine("selected: none");
            else
            {
                // With no main camera the pivot is reported at (0, 0); the depth component is
                // dropped from the output.
                Vector3 screen = cam != null ? cam.WorldToScreenPoint(sel.transform.position) : Vector3.zero;
                Console.WriteLine($"selected: '{sel.name}' at {V(sel.transform.position)}, rotation {V(sel.transform.eulerAngles)}, " +
                                  $"pivot on screen ({screen.x:F0}, {screen.y:F0})");
            }
            var hovered = RLBDemoSelectionOutline.Hovered;
            if (hovered != null) Console.WriteLine($"hovered: '{hovered.name}'");
            var clay = Object.FindFirstObjectByType<RLBDemoClayModeToggle>();
            if (clay != null) Console.WriteLine($"clay mode: {(clay.IsOn ? "on" : "off")}");
            if (cam != null) Console.WriteLine($"camera: at {V(cam.transform.position)}");
        }
    }
}
