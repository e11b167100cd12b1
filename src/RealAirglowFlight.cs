/*
 * Runs the airglow mod in the flight and tracking-station scenes through two empty subclasses of
 * one addon. Start loads the saved settings, finds the AIRGLOW config node for the chosen body,
 * builds the model, resolves the body, and then creates the controls, the renderer and the
 * settings window. If any of these lookups fails, the addon destroys itself. Update handles the
 * controls and the Alt hotkey, LateUpdate drives the renderer, and OnDestroy saves. RuntimeOptions
 * and DisplayControls write into one string dictionary, which SettingsStore keeps as a ConfigNode
 * file. KspConfigView exposes a ConfigNode to the core config reader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RealAirglow
{
    // One shared body for the flight and tracking-station scenes.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class RealAirglowFlight : RealAirglowAddon { }

    [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
    public sealed class RealAirglowTrackingStation : RealAirglowAddon { }

    public abstract class RealAirglowAddon : MonoBehaviour
    {
        /// <summary>
        /// Holds the most recently started addon; OnDestroy clears it only if it still points to
        /// this one.
        /// </summary>
        internal static RealAirglowAddon Instance { get; private set; }

        internal Core.DisplayControls Controls { get; private set; }
        internal RuntimeOptions Options { get; private set; }
        internal Core.BodyAirglow Model { get; private set; }
        internal CelestialBody Body { get; private set; }
        /// <summary>
        /// Written by the active CameraHook every frame.
        /// </summary>
        internal double CurrentExposure;

        private AirglowRenderer airglowRenderer;
        private SettingsWindow window;
        /// <summary>
        /// One meter per addon, shared by both camera hooks.
        /// </summary>
        internal ExposureMeter Meter { get; } = new ExposureMeter();

        private void Start()
        {
            Instance = this;
            Options = new RuntimeOptions();
            var saved = SettingsStore.Load();
            Options.Load(saved);

            var nodes = GameDatabase.Instance.GetConfigNodes("AIRGLOW");
            // Takes the first AIRGLOW node whose body value matches exactly.
            var node = nodes.FirstOrDefault(n => n.GetValue("body") == Options.Body);
            if (node == null)
            {
                Debug.LogError("[RealAirglow] no AIRGLOW node for body " + Options.Body + "; disabled");
                // Controls stays null after this, so Update returns early and OnDestroy skips
                // saving, and a failed start never overwrites the settings file.
                Destroy(this);
                return;
            }
            Model = Core.ConfigReader.Read(new KspConfigView(node));
            Body = FlightGlobals.GetBodyByName(Model.Body);
            if (Body == null)
            {
                Debug.LogError("[RealAirglow] body " + Model.Body + " not found; disabled");
                Destroy(this);
                return;
            }

            Controls = new Core.DisplayControls();
            // The body's config may give a default for the master toggle; saved settings override it.
            if (Model.DefaultMaster.HasValue)
                Controls.SetBodyDefaultMaster(Model.DefaultMaster.Value);
            Controls.Load(saved);

            airglowRenderer = new AirglowRenderer(this);
            window = gameObject.AddComponent<SettingsWindow>();
            Debug.Log($"[RealAirglow] {Model.Layers.Count} layers for {Model.Body}, R = {Body.Radius / 1000.0:F1} km, "
                + $"colour space {QualitySettings.activeColorSpace}");
        }

        private void Update()
        {
            // Also covers the frames before Start has finished setting up.
            if (Controls == null) return; // destroyed by a failed validation
            Controls.Update(Time.unscaledDeltaTime);
            // The key name is parsed case-insensitively every frame, so "g" works like "G"; a name
            // that doesn't parse turns the hotkey off.
            if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                && Enum.TryParse(Options.HotkeyKey, true, out KeyCode key)
                && Input.GetKeyDown(key)) window.ToggleSettings();
        }

        private void LateUpdate() { if (airglowRenderer != null) airglowRenderer.Update(); }

        internal void Save() { SettingsStore.Save(Controls, Options); }

        private void OnDestroy()
        {
            // Saves only if Start got past validation.
            if (Controls != null) Save();
            if (airglowRenderer != null) airglowRenderer.Dispose();
            if (ReferenceEquals(Instance, this)) Instance = null;
        }
    }

    public sealed class RuntimeOptions
    {
        public string Body = "Earth";
        public SpectralMode Mode;
        public double F107 = 100.0;
        public bool Extinction = true;
        public ExposureMode Exposure = ExposureMode.Fixed;
        public bool Outshine = true;
        public CameraEvent LocalEvent = CameraEvent.AfterImageEffectsOpaque;
        public CameraEvent FrontEvent = CameraEvent.AfterForwardAlpha;
        public CameraEvent ScaledEvent = CameraEvent.AfterForwardAlpha;
        public string HotkeyKey = "G";

        public void Save(System.Collections.Generic.Dictionary<string, string> d)
        {
            d["body"] = Body;
            d["spectralMode"] = Mode.ToString();
            // "R" with the invariant culture round-trips the double, which matches the parse in
            // Load.
            d["f107"] = F107.ToString("R", CultureInfo.InvariantCulture);
            d["extinction"] = Extinction.ToString();
            d["exposure"] = Exposure.ToString();
            d["outshine"] = Outshine.ToString();
            d["frontEvent"] = FrontEvent.ToString();
            d["localEvent"] = LocalEvent.ToString();
            d["scaledEvent"] = ScaledEvent.ToString();
            d["hotkey"] = HotkeyKey;
        }

        // The exposure mode is read only from stores of version 2 or later.
        public void Load(IReadOnlyDictionary<string, string> d)
        {
            // Each key is applied only when it is present and parses; otherwise the field keeps
            // its current value. Empty body and hotkey strings are ignored.
            if (d.TryGetValue("body", out var b) && b.Length > 0) Body = b;
            if (d.TryGetValue("spectralMode", out var m) && Enum.TryParse(m, out SpectralMode mode)) Mode = mode;
            if (d.TryGetValue("f107", out var f) && double.TryParse(f, NumberStyles.Float, CultureInfo.InvariantCulture, out var flux))
                F107 = flux;
            if (d.TryGetValue("extinction", out var e) && bool.TryParse(e, out var extinction)) Extinction = extinction;
            // Stores older than version 2 leave Exposure at its Fixed default.
            if (Core.DisplayControls.SavedVersion(d) >= 2
                && d.TryGetValue("exposure", out var x) && Enum.TryParse(x, out ExposureMode exposure)) Exposure = exposure;
            if (d.TryGetValue("outshine", out var o) && bool.TryParse(o, out var outshine)) Outshine = outshine;
            if (d.TryGetValue("frontEvent", out var f2) && Enum.TryParse(f2, out CameraEvent front)) FrontEvent = front;
            if (d.TryGetValue("localEvent", out var l) && Enum.TryParse(l, out CameraEvent local)) LocalEvent = local;
            if (d.TryGetValue("scaledEvent", out var s) && Enum.TryParse(s, out CameraEvent scaled)) ScaledEvent = scaled;
            if (d.TryGetValue("hotkey", out var h) && h.Length > 0) HotkeyKey = h;
        }
    }

    // Settings are kept in PluginData/settings.cfg.
    public static class SettingsStore
    {
        private const string NodeName = "REALAIRGLOW_SETTINGS";
        public static string FilePath => System.IO.Path.Combine(KSPUtil.ApplicationRootPath,
            "GameData", "RealAirglow", "PluginData", "settings.cfg");

        /// <summary>
        /// Returns an empty dictionary when the file or node is missing. If a name repeats, its
        /// last value wins.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> Load()
        {
            var values = new System.Collections.Generic.Dictionary<string, string>();
            if (!System.IO.File.Exists(FilePath)) return values;
            var node = ConfigNode.Load(FilePath)?.GetNode(NodeName);
            if (node == null) return values;
            foreach (ConfigNode.Value v in node.values) values[v.name] = v.value;
            return values;
        }

        public static void Save(Core.DisplayControls controls, RuntimeOptions options)
        {
            // Options write into the controls' dictionary, so if both use the same key, the
            // options value is the one saved.
            var d = controls.Save();
            options.Save(d);
            var node = new ConfigNode();
            var inner = node.AddNode(NodeName);
            foreach (var kv in d) inner.AddValue(kv.Key, kv.Value);
            // Creates PluginData when it does not exist yet, before the file is written.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
            node.Save(FilePath);
        }
    }

    public sealed class KspConfigView : Core.IConfigView
    {
        private readonly ConfigNode node;
        public KspConfigView(ConfigNode node) { this.node = node; }
        public string GetValue(string key) => node.GetValue(key);
        public System.Collections.Generic.IEnumerable<Core.IConfigView> GetNodes(string name)
        {
            // Wraps child nodes lazily, one view per matching child.
            foreach (ConfigNode c in node.GetNodes(name)) yield return new KspConfigView(c);
        }
    }
}
