using System;
using System.Globalization;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using RealAirglow.Core;
using UnityEngine;
using Xunit;

namespace RealAirglow.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one at a time, which matters here because they share the
    /// static scene, Host, clock and input locks.
    /// </summary>
    [Collection("game")]
    public class ShippedDataTests
    {
        /// <summary>
        /// Single throws unless the file holds exactly one AIRGLOW node.
        /// </summary>
        static BodyAirglow ReadShipped() => ConfigReader.Read(TextConfigNode.Parse(
            File.ReadAllText(Path.Combine(Scene.Shipped, "RealAirglow.cfg"))).GetNodes("AIRGLOW").Single());

        [Fact]
        public void ShippedConfigHoldsSevenLayersOverFourBinsInEveryGroup()
        {
            var body = ReadShipped();
            Assert.Equal(7, body.Layers.Count);
            Assert.All(body.Layers, l => Assert.Equal(4, l.BinCount));
            // Compared as sorted distinct sets, so each group has at least one layer and no layer
            // names a group outside the list.
            Assert.Equal(DisplayControls.Groups.OrderBy(g => g), body.Layers.Select(l => l.Group).Distinct().OrderBy(g => g));
        }

        [Fact]
        public void GameDatabaseFindsTheSameLayers()
        {
            // A fresh game folder gives GameDatabase a root to read from; both reads must then
            // agree on layer order and on every bin colour, flattened layer by layer.
            KSPUtil.ApplicationRootPath = Scene.NewFolder();
            var viaGame = ConfigReader.Read(new KspConfigView(GameDatabase.Instance.GetConfigNodes("AIRGLOW").Single()));
            var viaText = ReadShipped();
            Assert.Equal(viaText.Layers.Select(l => l.Name), viaGame.Layers.Select(l => l.Name));
            Assert.Equal(viaText.Layers.SelectMany(l => l.BinCameraRGB), viaGame.Layers.SelectMany(l => l.BinCameraRGB));
        }
    }

    [Collection("game")]
    public class AddonTests
    {
        /// <summary>
        /// Expected draws are written as camera name, camera event and pass mode.
        /// </summary>
        const string Scaled = "Camera ScaledSpace AfterForwardAlpha 0";

        static Vector4 LayerShape(int layer) => ((Vector4[])Scene.Material.Values["_LayerShape"])[layer];

        [Fact]
        public void FlightDrawsTheLocalCameraFromTheConfig()
        {
            Scene.Start();
            Assert.Equal("Earth", Scene.Addon.Body.bodyName);
            Assert.Equal(7, Scene.Material.Values["_LayerCount"]);
            Assert.Equal((97f, 4f, 5f), (LayerShape(0).x, LayerShape(0).y, LayerShape(0).z));
            // In flight only Camera 01 draws, with pass 2 at AfterImageEffectsOpaque and then pass
            // 1 at AfterForwardAlpha; the scaled camera and Camera 00 draw nothing.
            Assert.Equal(new[] { "Camera 01 AfterImageEffectsOpaque 2", "Camera 01 AfterForwardAlpha 1" }, Scene.Draws);
        }

        [Fact]
        public void TrackingStationAndMapViewDrawOnlyTheScaledCamera()
        {
            Scene.Start(flight: false);
            Assert.Equal(new[] { Scaled }, Scene.Draws);
            Scene.Start();
            MapView.MapIsEnabled = true;
            // Switching to map view takes effect on the next frame.
            Scene.Frames();
            Assert.Equal(new[] { Scaled }, Scene.Draws);
        }

        [Fact]
        public void WithoutTheConfigOrTheBodyTheAddonRemovesItself()
        {
            var noConfig = Scene.NewFolder();
            File.Delete(Path.Combine(noConfig, "GameData", "RealAirglow", "RealAirglow.cfg"));
            // Two failing starts: no config file, or Earth removed before the first frame runs.
            foreach (var start in new Func<GameObject>[]
            {
                () => Scene.Start(folder: noConfig),
                () => Scene.Start(beforeFirstFrame: () => FlightGlobals.Bodies.RemoveAll(b => b.bodyName == "Earth")),
            })
            {
                var holder = start();
                // A destroyed component compares equal to null.
                Assert.True(holder.GetComponent<RealAirglowAddon>() == null);
                Scene.Frames();
                Assert.Empty(Host.Draws);
                Assert.All(Camera.allCameras, c => Assert.True(c.GetComponent<CameraHook>() == null));
                Host.Reset();
                // Leaving after such a start writes no settings file.
                Assert.False(File.Exists(SettingsStore.FilePath));
            }
        }

        [Fact]
        public void FixedExposureIsTheNightPresetAndAutoFollowsTheMeter()
        {
            Scene.Start();
            Assert.Equal(CameraExposure.IssD4.Scale, Scene.Addon.CurrentExposure);
            Scene.Addon.Options.Exposure = ExposureMode.Auto;
            // The sun is moved to +y, the cameras' side of Earth, and 90 frames of 1/30 s (3 s)
            // give the meter time to settle.
            Planetarium.fetch.Sun.position = new Vector3d(0, 1.496e11, 0);
            Scene.Frames(90);
            var auto = AutoExposure.Scale(Scene.Addon.Meter.AverageLuminance, CameraExposure.IssD4);
            Assert.Equal(auto, Scene.Addon.CurrentExposure);
            Assert.True(auto < CameraExposure.IssD4.Scale / 10);
        }

        [Fact]
        public void ToolbarAndHotkeyToggleTheWindowAndSetTakesOnlyANumber()
        {
            Scene.Start();
            Scene.OpenSettings();
            // The window is placed at x 260 with width 420, so it spans x 260 to 680.
            Assert.Contains("window RealAirglow at 260, 120, 420 x", Host.Screen[0]);
            // Right Alt+G closes the window and also turns the toolbar button off.
            Host.HeldKeys.Add(KeyCode.RightAlt);
            Host.PressedKeys.Add(KeyCode.G);
            Scene.Frames();
            Assert.Empty(Host.Screen);
            Assert.False(ApplicationLauncher.Instance.Buttons.Single().IsOn);
            Host.HeldKeys.Clear();

            Scene.OpenSettings();
            // The line after the text field is its confirming button.
            var field = Scene.Line("text field");
            foreach (var typed in new[] { "50", "half" })
            {
                Host.Type(field, typed);
                Scene.Frames();
                Host.Click(field + 1);
                Scene.Frames();
                // Typing "50" sets the master to 0.5; "half" is not a number, so the value stays
                // at 0.5.
                Assert.Equal(0.5, Scene.Addon.Controls.MasterTarget);
            }
        }

        [Fact]
        public void PresetSliderResetAndTheOnToggle()
        {
            Scene.Start();
            Scene.OpenSettings();
            var controls = Scene.Addon.Controls;
            Scene.Click("Realistic photographic (100%)");
            Assert.Equal(1, controls.MasterTarget);
            Assert.Equal(1, controls.GetGroupTarget("red"));
            // The slider sits on the line after the "Sodium D" label; setting it to 1 gives an Na
            // target of 100.
            Host.Slide(Scene.Line("Sodium D") + 1, 1);
            Scene.Frames();
            Assert.Equal(100, controls.GetGroupTarget("Na"));
            Scene.Click("Reset to defaults");
            // The defaults are DefaultMaster for the master, 5 for red and 1 for Na.
            Assert.Equal((DisplayControls.DefaultMaster, 5.0, 1.0),
                (controls.MasterTarget, controls.GetGroupTarget("red"), controls.GetGroupTarget("Na")));
            Assert.NotEmpty(Host.Draws);
            // Turning the toggle off stops all drawing on the next frame.
            Scene.Click("Airglow on");
            Assert.Empty(Host.Draws);
        }

        [Fact]
        public void DebugWindowModeFluxEventAndReadout()
        {
            Scene.Start();
            Scene.OpenSettings();
            Scene.Click("Debug…");
            Scene.Click("Science");
            Assert.Contains("MODE_SCIENCE", Scene.Material.Keywords);

            var red = LayerShape(2).w;
            // The flux field starts at "100"; applying 300 must triple layer 2's w and flag the
            // value as outside 65-230.
            var field = Scene.Line("text field \"100\"");
            Host.Type(field, "300");
            Scene.Frames();
            Host.Click(field + 1);
            Scene.Frames(2);
            Assert.Contains(Host.Screen, l => l.EndsWith("outside data range 65-230"));
            Assert.Equal(3 * red, LayerShape(2).w, 4);

            // The next local event adds a pass-2 draw at BeforeForwardAlpha.
            Scene.Click("Next local event");
            Assert.Contains("Camera 01 BeforeForwardAlpha 2", Scene.Draws);

            foreach (var group in DisplayControls.Groups)
            {
                // Each group's readout line has the group as its third word, a value second to
                // last, and the unit cd/m² last.
                var words = Host.Screen.Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    .Single(w => w[2] == group && w.Last() == "cd/m²");
                Assert.True(double.Parse(words[words.Length - 2], CultureInfo.InvariantCulture) > 0, group);
            }
        }

        [Fact]
        public void ChangesAreSavedASecondLaterAndOnLeavingAndReadBack()
        {
            var folder = Scene.NewFolder();
            Scene.Start(folder: folder);
            Scene.OpenSettings();
            Scene.Click("Subtle (15%)");
            // After 20 frames (about 0.67 s) nothing is written yet; 10 more frames make a full
            // second, and then the file appears.
            Scene.Frames(20);
            Assert.False(File.Exists(SettingsStore.FilePath));
            Scene.Frames(10);
            Assert.Contains("master = 0.15", File.ReadAllText(SettingsStore.FilePath));

            Scene.Click("Realistic photographic (100%)");
            // Leaving saves the unsaved change, so the restart reads a master of 1.
            Host.Reset();
            Scene.Start(folder: folder);
            Assert.Equal(1, Scene.Addon.Controls.MasterTarget);
        }

        [Fact]
        public void AStoreWithoutAVersionKeepsTheRedDefaultAndIgnoresItsExposure()
        {
            Scene.Start(beforeFirstFrame: () =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsStore.FilePath));
                // This store has no version entry; the add-on keeps red at its default of 5 but
                // still reads OH = 2, and it ignores the stored exposure, leaving Fixed.
                File.WriteAllText(SettingsStore.FilePath,
                    "REALAIRGLOW_SETTINGS\n{\n\tlayer_red = 1\n\tlayer_OH = 2\n\texposure = Auto\n}\n");
            });
            Assert.Equal(5, Scene.Addon.Controls.GetGroupTarget("red"));
            Assert.Equal(2, Scene.Addon.Controls.GetGroupTarget("OH"));
            Assert.Equal(ExposureMode.Fixed, Scene.Addon.Options.Exposure);
        }

        [Fact]
        public void MouseOverAnOpenWindowLocksTheControls()
        {
            Scene.Start();
            Scene.OpenSettings();
            // The point 400, 300 lies inside the window's x range of 260 to 680, so the lock is
            // taken; 900 lies outside it.
            Host.Mouse = new Vector2(400, 300);
            Scene.Frames();
            Assert.Equal(ControlTypes.ALLBUTCAMERAS, InputLockManager.Locks["RealAirglowWindowLock"]);
            Host.Mouse = new Vector2(900, 300);
            Scene.Frames();
            Assert.Empty(InputLockManager.Locks);
            Scene.Click("Debug…");
            // One lock is held after the debug window opens, with the mouse still at 900, 300.
            Assert.Single(InputLockManager.Locks);
            Host.Mouse = new Vector2(400, 300);
            Scene.Frames();
            Host.Reset();
            // Leaving the scene releases every lock.
            Assert.Empty(InputLockManager.Locks);
        }
    }
}
