using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RealAirglow.Tests
{
    // The stand-in game is one static world, so the tests that use it run one at a time.
    [CollectionDefinition("game", DisableParallelization = true)]
    public sealed class GameCollection { }

    // Starts the add-on as the game does, in a fresh game folder, and runs its frames.
    static class Scene
    {
        public static readonly string Shipped = FindShipped();

        static string FindShipped()
        {
            for (var dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
                if (Directory.Exists(Path.Combine(dir, "GameData", "RealAirglow")))
                    return Path.Combine(dir, "GameData", "RealAirglow");
            throw new DirectoryNotFoundException("GameData/RealAirglow");
        }

        // A temporary game folder with a copy of the shipped config and shader placeholder.
        public static string NewFolder()
        {
            var root = Directory.CreateTempSubdirectory("realairglow").FullName;
            foreach (var file in new[] { "RealAirglow.cfg", "Shaders/realairglow-windows.bundle" })
            {
                var copy = Path.Combine(root, "GameData", "RealAirglow", file);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(Path.Combine(Shipped, file), copy);
            }
            return root;
        }

        // Leaves the last scene, then starts this one and runs its first frame.
        public static GameObject Start(bool flight = true, string folder = null, Action beforeFirstFrame = null)
        {
            Host.Reset();
            KSPUtil.ApplicationRootPath = folder ?? NewFolder();
            var holder = Game.Start(flight);
            beforeFirstFrame?.Invoke();
            Frames();
            return holder;
        }

        public static void Frames(int count = 1) => Game.Frames(count);

        public static RealAirglowAddon Addon => RealAirglowAddon.Instance;

        public static void OpenSettings()
        {
            KSP.UI.Screens.ApplicationLauncher.Instance.Buttons.Single().Click();
            Frames();
        }

        // The click is answered in one frame's OnGUI and drawn in the next.
        public static void Click(string text)
        {
            Host.Click(text);
            Frames(2);
        }

        public static int Line(string text) => Host.Screen.ToList().FindIndex(l => l.Contains(text)) + 1;

        public static Material Material => Host.Draws.First().Material;

        public static string[] Draws => Host.Draws.Select(d => $"{d.Camera.name} {d.Event} {d.PassMode}").ToArray();
    }
}
