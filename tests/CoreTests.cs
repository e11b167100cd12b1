/*
 * Unit tests for the core library, each building its inputs in code and checking numbers with
 * tolerances. ConfigReader is fed parsed config text. AirglowIntegrator is run on one synthetic
 * layer around an Earth-sized body. AutoExposure is checked against the night camera preset.
 * DisplayControls is checked for ramping, clamping, presets and save/load round trips.
 */
using System;
using System.Linq;
using RealAirglow.Core;
using Xunit;

namespace RealAirglow.Tests
{
    public class ConfigReaderTests
    {
        /// <summary>
        /// The layer has two bins: six colour values and six extinction values over three
        /// wavelengths make two bins at three values each, as do the two scotopic values. The layer
        /// also gives peak_km twice, and the comment after the ozone value must be stripped.
        /// </summary>
        const string Text = @"// a body with one layer
AIRGLOW
{
    body = Mars
    f107Reference = 120
    extinctionBins_nm = 400, 600, 800
    LOWER_ATMOSPHERE
    {
        ozoneColumn_DU = 250 // thin
    }
    LAYER
    {
        name = a
        group = green
        peak_km = 97
        peak_km = 10
        binCameraRGB = 1, 0, 0, 0, 1, 0
        binCieRGB = 1, 0, 0, 0, 1, 0
        binScotopicY = 1, 2
        binExtinction = 1, 2, 3, 4, 5, 6
    }
}";

        /// <summary>
        /// Single throws unless the text holds exactly one AIRGLOW node.
        /// </summary>
        static BodyAirglow Read(string text) =>
            ConfigReader.Read(TextConfigNode.Parse(text).GetNodes("AIRGLOW").Single());

        [Fact]
        public void ReadsLayersLowerAtmosphereAndBins()
        {
            var body = Read(Text);
            Assert.Equal("Mars", body.Body);
            Assert.Equal(120, body.F107Reference);
            Assert.Equal(new double[] { 400, 600, 800 }, body.ExtinctionBinsNm);
            Assert.Equal(250, body.Lower.OzoneColumnDU);
            // The text sets no TopKm, so the reader supplies 60.
            Assert.Equal(60, body.Lower.TopKm);
            Assert.Null(body.DefaultMaster);
            var layer = Assert.Single(body.Layers);
            // When a key repeats, the first value (97) is kept and the later 10 is ignored.
            Assert.Equal(97, layer.PeakKm);
            Assert.Equal(2, layer.BinCount);
            Assert.Equal(new double[] { 1, 2, 3, 4, 5, 6 }, layer.BinExtinction);
        }

        [Fact]
        public void BinArraysThatDoNotMatchTheBinsThrow()
        {
            // One scotopic value against two bins makes the array lengths disagree, so reading
            // must fail.
            Assert.Throws<FormatException>(() => Read(Text.Replace("binScotopicY = 1, 2", "binScotopicY = 1")));
        }
    }

    public class AirglowIntegratorTests
    {
        /// <summary>
        /// Mean Earth radius in km.
        /// </summary>
        const double R = 6371;

        /// <summary>
        /// A single symmetric layer peaking at 100 km with 100 R intensity. Its extinction is
        /// almost zero, so only the lower atmosphere can dim it.
        /// </summary>
        static LayerDef Layer() => new LayerDef
        {
            PeakKm = 100, HwhmLowKm = 5, HwhmHighKm = 5, IntensityR = 100,
            BinCameraRGB = new double[] { 1, 1, 1 }, BinCieRGB = new double[3],
            BinScotopicY = new double[1], BinExtinction = new double[] { 1e-30, 0, 0 },
        };

        /// <summary>
        /// One layer goes in, so the first result is the only one.
        /// </summary>
        static AirglowIntegrator.LayerResult Look(Vec3 from, Vec3 dir, LowerAtmosphereDef lower = null) =>
            AirglowIntegrator.Integrate(from, dir, R, new[] { Layer() }, lower, 100, 100)[0];

        [Fact]
        public void StraightDownGivesTheLayerIntensityAndTheLimbMore()
        {
            // Looking straight down from 500 km crosses the layer once, so the column equals its
            // 100 R intensity.
            var down = Look(new Vec3(0, R + 500, 0), new Vec3(0, -1, 0));
            Assert.InRange(down.ColumnR, 99.99, 100.01);
            // This ray runs horizontally at 100 km, tangent to the peak, so it travels far longer
            // inside the layer than the vertical one does.
            var limb = Look(new Vec3(-3000, R + 100, 0), new Vec3(1, 0, 0));
            Assert.True(limb.ColumnR > 10 * down.ColumnR);
        }

        [Fact]
        public void LowerAtmosphereDimsOnlyEmissionBehindIt()
        {
            // From above, no lower air lies between eye and layer, so red matches the column
            // exactly. From 0.5 km looking up, the light crosses the lower air and keeps 75–90%.
            var lower = new LowerAtmosphereDef { AirLogDensityPoly = new[] { 58.5, -7.5 } };
            var fromAbove = Look(new Vec3(0, R + 500, 0), new Vec3(0, -1, 0), lower);
            Assert.Equal(fromAbove.ColumnR, fromAbove.CameraRGB[0], 9);
            var fromGround = Look(new Vec3(0, R + 0.5, 0), new Vec3(0, 1, 0), lower);
            Assert.InRange(fromGround.CameraRGB[0] / fromGround.ColumnR, 0.75, 0.9);
        }
    }

    public class ExposureTests
    {
        [Fact]
        public void NightPresetMetersAndTheDarkFloorKeepsItsScale()
        {
            var night = CameraExposure.IssD4;
            var metered = AutoExposure.MeteredLuminance(night);
            Assert.Equal(0.0014724, metered, 6);
            // A zero reading keeps the preset scale, while ten times the metered luminance cuts
            // the scale to a tenth.
            Assert.Equal(night.Scale, AutoExposure.Scale(0, night), 9);
            Assert.Equal(night.Scale / 10, AutoExposure.Scale(10 * metered, night), 9);
        }

        [Fact]
        public void TwilightCurveIsClampedTo95To105Degrees()
        {
            // At 95° the curve is a magnitude-to-luminance conversion. Angles outside 95–105°
            // reuse the end values.
            Assert.Equal(108000 * Math.Pow(10, -0.4 * 11.84), AutoExposure.TwilightSkyLuminance(95), 9);
            Assert.Equal(AutoExposure.TwilightSkyLuminance(95), AutoExposure.TwilightSkyLuminance(60));
            Assert.Equal(AutoExposure.TwilightSkyLuminance(105), AutoExposure.TwilightSkyLuminance(130));
            Assert.True(AutoExposure.TwilightSkyLuminance(100) < AutoExposure.TwilightSkyLuminance(95));
        }
    }

    public class DisplayControlsTests
    {
        [Fact]
        public void ChangeRampsInOverTwoTenthsOfASecond()
        {
            var c = new DisplayControls();
            c.SetMaster(0.115);
            c.Update(0.1);
            // Halfway through the 0.2 s ramp, the value sits halfway to the target.
            Assert.Equal(0.065, c.Effective("green"), 9);
            c.Update(0.1);
            c.Update(0.1);
            Assert.Equal(0.115, c.Effective("green"), 9);
            // The red group defaults to 5, so red reads 5 × 0.115.
            Assert.Equal(0.575, c.Effective("red"), 9);
        }

        [Fact]
        public void ValuesAreClampedAndNaNIsOff()
        {
            var c = new DisplayControls();
            c.SetMaster(5);
            // The master is clamped to 0..3, and NaN counts as 0. Groups are clamped to 0..100,
            // and an unknown group name throws.
            Assert.Equal(3, c.MasterTarget);
            c.SetMaster(double.NaN);
            Assert.Equal(0, c.MasterTarget);
            c.SetGroup("OH", 500);
            Assert.Equal(100, c.GetGroupTarget("OH"));
            c.SetGroup("OH", -2);
            Assert.Equal(0, c.GetGroupTarget("OH"));
            Assert.Throws<ArgumentException>(() => c.SetGroup("blue", 1));
        }

        [Fact]
        public void PresetsAndResetToTheBodyDefault()
        {
            var c = new DisplayControls();
            // Preset 0 sets everything to 1. Preset 1 restores the default master with red at 5.
            c.ApplyPreset(0);
            Assert.Equal(1, c.MasterTarget);
            Assert.Equal(1, c.GetGroupTarget("red"));
            c.ApplyPreset(1);
            Assert.Equal(DisplayControls.DefaultMaster, c.MasterTarget);
            Assert.Equal(5, c.GetGroupTarget("red"));
            c.SetBodyDefaultMaster(0.2);
            c.SetGroup("Na", 3);
            // Disabling forces every effective value to 0, and a reset re-enables it with the body
            // default and groups at 1.
            c.Enabled = false;
            Assert.Equal(0, c.Effective("Na"));
            c.ResetToDefaults();
            Assert.True(c.Enabled);
            Assert.Equal(0.2, c.MasterTarget);
            Assert.Equal(1, c.GetGroupTarget("Na"));
        }

        [Fact]
        public void SaveLoadsBackAndAStoreBeforeVersion3KeepsTheRedDefault()
        {
            var saved = new DisplayControls { Enabled = false };
            saved.SetMaster(0.5);
            saved.SetGroup("red", 2);
            var loaded = new DisplayControls();
            loaded.Load(saved.Save());
            Assert.False(loaded.Enabled);
            Assert.Equal(0.5, loaded.MasterTarget);
            Assert.Equal(2, loaded.GetGroupTarget("red"));
            var old = saved.Save();
            // A version below 3 keeps the stored master but ignores the stored red, falling back
            // to DefaultRedLayer.
            old["version"] = "2";
            var fromOld = new DisplayControls();
            fromOld.Load(old);
            Assert.Equal(0.5, fromOld.MasterTarget);
            Assert.Equal(DisplayControls.DefaultRedLayer, fromOld.GetGroupTarget("red"));
        }
    }
}
