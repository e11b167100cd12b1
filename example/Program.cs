// The stand-in game's start: builds the scene, runs a frame, then one action a line from
// standard input, each followed by a frame; at the end of input it leaves the scene.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using RealAirglow;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Returns 2 on a bad command line and 0 after standard input ends.
    /// </summary>
    static int Main(string[] args)
    {
        var scene = args.Length > 0 ? args[0] : "flight";
        // The root is made absolute; without a second argument it is the current directory.
        KSPUtil.ApplicationRootPath = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
        // The && binds tighter than ||, so this rejects an unknown scene name, and also any root
        // folder that has no GameData subfolder.
        if (scene != "flight" && scene != "trackingstation"
            || !Directory.Exists(Path.Combine(KSPUtil.ApplicationRootPath, "GameData")))
        {
            Console.Error.WriteLine("usage: example [flight|trackingstation] [game folder holding GameData/]");
            return 2;
        }
        var addon = Game.Start(scene == "flight");
        // The first frame runs Start on the new behaviours before any input is read.
        Game.Frames();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Game.Frames(Act(line.Trim()));
            // Keys are held only for one action's frames, so the Alt that "key" adds is released
            // before the next line; RunFrame clears the pressed keys after each frame.
            Host.HeldKeys.Clear();
        }
        // Destroying the holder destroys its components, so the add-on gets OnDestroy as it would
        // on leaving the scene.
        UnityEngine.Object.Destroy(addon);
        return 0;
    }

    // Sets up one action's input and returns how many frames then run.
    static int Act(string line)
    {
        // At most three parts, so the third keeps its spaces: "type 5 hello world" gives words[2]
        // = "hello world".
        var words = line.Split(' ', 3);
        // Everything after the first word, trimmed: "click Airglow on" gives "Airglow on".
        var arg = line.Substring(words[0].Length).Trim();
        var number = 0;
        var numbered = words.Length > 1 && int.TryParse(words[1], out number);
        // Null when no launcher exists or it has no buttons, so "toolbar" then falls to the
        // unknown-action case.
        var button = ApplicationLauncher.Instance?.Buttons.FirstOrDefault();
        switch (words[0])
        {
            // "frame 30" runs 30 frames and "frame 0" runs none; a bare "frame" is reported as
            // unknown.
            case "frame" when numbered:
                return number;
            case "toolbar" when button != null:
                button.Click();
                break;
            // The name is matched case-insensitively, and Left Alt is held with it, so "key g"
            // acts as Alt+G.
            case "key" when Enum.TryParse(arg, true, out KeyCode key):
                Host.HeldKeys.Add(KeyCode.LeftAlt);
                Host.PressedKeys.Add(key);
                break;
            case "click" when arg.StartsWith("#") && int.TryParse(arg.Substring(1), out number):
                Host.Click(number);
                break;
            case "click" when arg.Length > 0:
                Host.Click(arg);
                break;
            case "type" when numbered && words.Length > 2:
                Host.Type(number, words[2]);
                break;
            case "slide" when numbered && words.Length > 2 && Num(words[2], out var value):
                Host.Slide(number, value);
                break;
            case "mouse" when words.Length > 2 && Num(words[1], out var x) && Num(words[2], out var y):
                Host.Mouse = new Vector2(x, y);
                break;
            case "map":
                MapView.MapIsEnabled = !MapView.MapIsEnabled;
                break;
            case "show":
                Show();
                break;
            default:
                Console.WriteLine("unknown action: " + line);
                break;
        }
        // Every action except "frame" is followed by exactly one frame.
        return 1;
    }

    static bool Num(string s, out float value) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    // The last frame's screen, the material of each camera that drew, the draws and the locks.
    static void Show()
    {
        Console.WriteLine("screen:");
        foreach (var s in Host.Screen) Console.WriteLine("  " + s);
        // One block per distinct material, named after the first camera that drew it.
        foreach (var material in Host.Draws.Select(d => d.Material).Distinct())
        {
            Console.WriteLine("material on " + Host.Draws.First(d => d.Material == material).Camera.name + ":");
            // Both entries must already be set on the material, or the indexer throws.
            var layers = (int)material.Values["_LayerCount"];
            var bins = (int)material.Values["_BinCount"];
            foreach (var kv in material.Values)
            {
                // Arrays are trimmed: _Layer arrays show only the first `layers` entries, and _Bin
                // arrays are read as layer i / MaxBins and bin i % MaxBins, keeping only entries
                // inside both counts; any other array is shown in full.
                var shown = kv.Value is IList list
                    ? string.Join(" ", Enumerable.Range(0, list.Count)
                        .Where(i => kv.Key.StartsWith("_Layer") ? i < layers
                            : !kv.Key.StartsWith("_Bin") || i / AirglowMaterialBinder.MaxBins < layers
                                && i % AirglowMaterialBinder.MaxBins < bins)
                        .Select(i => Text(list[i])))
                    : Text(kv.Value);
                Console.WriteLine($"  {kv.Key} = {shown}");
            }
            Console.WriteLine("  keywords: " + string.Join(" ", material.Keywords.OrderBy(k => k)));
        }
        Console.WriteLine("draws:");
        foreach (var d in Host.Draws)
            Console.WriteLine($"  {d.Camera.name} at {d.Event}: {d.Buffer}, _PassMode {d.PassMode}");
        Console.WriteLine("input locks: " + (InputLockManager.Locks.Count > 0 ? string.Join(", ", InputLockManager.Locks.Keys) : "none"));
    }

    /// <summary>
    /// Vectors print with four significant digits and culture-independent formatting.
    /// </summary>
    static string Text(object value) => value is Vector4 v
        ? string.Format(CultureInfo.InvariantCulture, "({0:G4}, {1:G4}, {2:G4}, {3:G4})", v.x, v.y, v.z, v.w)
        : Convert.ToString(value, CultureInfo.InvariantCulture);
}
