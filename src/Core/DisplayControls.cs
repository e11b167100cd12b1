/*
 * Holds the user-facing brightness multipliers: one master value and one per emission group. Each
 * is clamped and smoothed by a Ramp that moves linearly to its target over SmoothingSeconds.
 * Setters change only the targets; Update(dt) advances every ramp once per frame. Effective
 * returns master times group value, or 0 when disabled. Save writes the targets, not the ramped
 * values. Load applies saved values at once and skips the red group for settings older than
 * SettingsVersion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RealAirglow.Core
{
    /// <summary>
    /// Pure per-frame multipliers.
    /// </summary>
    public sealed class DisplayControls
    {
        public const double MaxMultiplier = 3.0;
        public const double MaxLayerMultiplier = 100.0;
        public const double DefaultMaster = 0.015;
        public const double SmoothingSeconds = 0.2;
        /// <summary>
        /// Load ignores a saved red value from any version below this.
        /// </summary>
        public const int SettingsVersion = 3;
        public const double DefaultRedLayer = 5.0;

        /// <summary>
        /// These names are the only keys of groupTarget and groupRamp, so SetGroup and
        /// GetGroupTarget accept no others.
        /// </summary>
        public static readonly string[] Groups =
        {
            "green", "red", "OH", "Na", "continuum", "O2",
        };

        public static readonly IReadOnlyDictionary<string, string> GroupLabels =
            new Dictionary<string, string>
            {
                ["green"] = "Green line 557.7 nm (mesosphere + F region)",
                ["red"] = "Red line 630/636 nm",
                ["OH"] = "OH Meinel bands",
                ["Na"] = "Sodium D 589 nm",
                ["continuum"] = "Continuum (FeO-like + NO₂)",
                ["O2"] = "O₂ atmospheric bands",
            };

        public bool Enabled { get; set; } = true;
        public double MasterTarget { get; private set; } = DefaultMaster;
        private Ramp masterRamp;
        private readonly Dictionary<string, double> groupTarget = new Dictionary<string, double>();
        private readonly Dictionary<string, Ramp> groupRamp = new Dictionary<string, Ramp>();
        /// <summary>
        /// Used by ResetToDefaults; it equals DefaultMaster until SetBodyDefaultMaster changes it.
        /// </summary>
        private double defaultMaster = DefaultMaster;

        public static double DefaultLayer(string group) => group == "red" ? DefaultRedLayer : 1.0;

        public DisplayControls()
        {
            masterRamp = new Ramp(DefaultMaster);
            foreach (var group in Groups)
            {
                groupTarget[group] = DefaultLayer(group);
                groupRamp[group] = new Ramp(DefaultLayer(group));
            }
        }

        /// <summary>
        /// Stores the clamped body default and jumps the master to it without ramping.
        /// </summary>
        public void SetBodyDefaultMaster(double value)
        {
            defaultMaster = Clamp(value);
            SetMaster(defaultMaster, immediate: true);
        }

        public static double Clamp(double v) => Clamp(v, MaxMultiplier);
        public static double ClampLayer(double v) => Clamp(v, MaxLayerMultiplier);

        /// <summary>
        /// NaN becomes 0 and the result lies in [0, max]. Examples: a master of 5 becomes 3, and a
        /// layer value of −2 becomes 0.
        /// </summary>
        private static double Clamp(double v, double max)
            => double.IsNaN(v) ? 0 : Math.Max(0, Math.Min(max, v));

        public void SetMaster(double value, bool immediate = false)
        {
            MasterTarget = Clamp(value);
            masterRamp.SetTarget(MasterTarget, immediate);
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name not in Groups.
        /// </summary>
        public double GetGroupTarget(string group) => groupTarget[group];

        public void SetGroup(string group, double value, bool immediate = false)
        {
            if (!groupTarget.ContainsKey(group))
                throw new ArgumentException("unknown group " + group);
            groupTarget[group] = ClampLayer(value);
            groupRamp[group].SetTarget(groupTarget[group], immediate);
        }

        /// <summary>
        /// Not immediate, so the values ramp back over SmoothingSeconds.
        /// </summary>
        public void ResetToDefaults()
        {
            Enabled = true;
            SetMaster(defaultMaster);
            foreach (var group in Groups)
                SetGroup(group, DefaultLayer(group));
        }

        /// <summary>
        /// When the flag is set, each group gets its DefaultLayer (red 5, others 1); otherwise
        /// every group gets 1.
        /// </summary>
        public static readonly (string Name, double Master, bool GroupsTo1)[] Presets =
        {
            ("Realistic photographic", 1.0, false),
            ("My default", DefaultMaster, true),
            ("Subtle", 0.15, false),
        };

        /// <summary>
        /// An index outside Presets throws. Changes ramp in rather than jumping.
        /// </summary>
        public void ApplyPreset(int index)
        {
            var p = Presets[index];
            SetMaster(p.Master);
            foreach (var group in Groups)
                SetGroup(group, p.GroupsTo1 ? DefaultLayer(group) : 1.0);
        }

        public void Update(double dtSeconds)
        {
            masterRamp.Advance(dtSeconds);
            foreach (var ramp in groupRamp.Values)
                ramp.Advance(dtSeconds);
        }

        /// <summary>
        /// Example: master 0.015 and red 5 give 0.075 once the ramps have settled.
        /// </summary>
        public double Effective(string group)
            => Enabled ? masterRamp.Value * groupRamp[group].Value : 0.0;

        /// <summary>
        /// Returns EV such that 2^EV = master: 0.015 gives about −6.06, 1 gives 0, and zero gives
        /// −∞.
        /// </summary>
        public static double ExposureValue(double master)
        {
            return master > 0 ? Math.Log(master, 2) : double.NegativeInfinity;
        }

        public Dictionary<string, string> Save()
        {
            // The "R" format round-trips doubles exactly through Load.
            var d = new Dictionary<string, string>
            {
                ["version"] = SettingsVersion.ToString(CultureInfo.InvariantCulture),
                ["enabled"] = Enabled ? "True" : "False",
                ["master"] = MasterTarget.ToString("R", CultureInfo.InvariantCulture),
            };
            foreach (var group in Groups)
                d["layer_" + group] = groupTarget[group].ToString("R", CultureInfo.InvariantCulture);
            return d;
        }

        /// <summary>1 when the version is absent or unreadable.</summary>
        public static int SavedVersion(IReadOnlyDictionary<string, string> d)
        {
            return d.TryGetValue("version", out var s)
                && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                ? v : 1;
        }

        public void Load(IReadOnlyDictionary<string, string> d)
        {
            if (d.TryGetValue("enabled", out string e))
                Enabled = !string.Equals(e, "False", StringComparison.OrdinalIgnoreCase);
            if (d.TryGetValue("master", out string m) && TryParse(m, out double mv))
                SetMaster(mv, immediate: true);
            // Example: a version-2 save with layer_red = 1 leaves red at its current target.
            bool standardFit = SavedVersion(d) < SettingsVersion;
            foreach (var group in Groups)
            {
                if (standardFit && group == "red") continue;
                // Missing or unparseable entries leave the current value unchanged.
                if (d.TryGetValue("layer_" + group, out string v) && TryParse(v, out double val))
                    SetGroup(group, val, immediate: true);
            }
        }

        private static bool TryParse(string s, out double v)
            => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        private sealed class Ramp
        {
            public double Value;
            private double target;
            private double rate;

            public Ramp(double v) { Value = target = v; }

            public void SetTarget(double t, bool immediate)
            {
                target = t;
                if (immediate)
                {
                    Value = t;
                    rate = 0;
                }
                else
                {
                    // The rate covers the full distance in SmoothingSeconds at any frame rate.
                    // Example: 1→3 gives 10 per second, so at dt 0.05 the ramp takes four steps of
                    // 0.5.
                    rate = Math.Abs(target - Value) / SmoothingSeconds;
                }
            }

            public void Advance(double dt)
            {
                // The exact comparison holds because the last step snaps Value to target.
                if (Value == target) return;
                double maxStep = rate * dt;
                Value = Math.Abs(target - Value) <= maxStep
                    ? target
                    : Value + Math.Sign(target - Value) * maxStep;
            }
        }
    }
}
