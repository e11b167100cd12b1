/*
 * Shows a toolbar-launched settings window and an optional debug window, writes edits into the
 * addon's controls and options, and saves them once the user stops editing. Start finds the
 * RealAirglowAddon on the same object and registers the launcher button. OnGUI draws the visible
 * windows every frame and holds an input lock while the mouse is over one of them, and OnDestroy
 * releases the event handler, button and lock. Every edit calls MarkDirty, which pushes the save
 * time one second ahead, and Update saves once that time has passed. The debug window also
 * integrates the model along the screen-centre ray and lists radiance and luminance per group.
 */
using KSP.UI.Screens;
using RealAirglow.Core;
using System;

using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RealAirglow
{
	// Toolbar button, settings window, live readout. IMGUI like the rest of KSP.
	// The readout doubles as the interactive test of the science claims: metered
	// luminance per layer over the screen centre, which is what the auto exposure
	// is chasing, plus a shortcut for the colour-band event.
	internal sealed class SettingsWindow : MonoBehaviour {
		const string LockId = "RealAirglowWindowLock";
		/// <summary>
		/// GUILayout.Window needs an ID for each window, so the two hashes only have to differ from
		/// each other and from other windows.
		/// </summary>
		static readonly int SettingsId = "RealAirglow.Settings".GetHashCode();
		static readonly int DebugId = "RealAirglow.Debug".GetHashCode();

		/// <summary>
		/// Next cycles through the injection points in this order and wraps around.
		/// </summary>
		static readonly CameraEvent[] Events = {
			CameraEvent.AfterForwardOpaque, CameraEvent.BeforeImageEffectsOpaque,
			CameraEvent.AfterImageEffectsOpaque, CameraEvent.BeforeForwardAlpha,
			CameraEvent.AfterForwardAlpha, CameraEvent.BeforeImageEffects,
			CameraEvent.AfterImageEffects, CameraEvent.AfterEverything,
		};

		/// <summary>
		/// The height of 10 is only a starting size; GUILayout.Window grows the rect to fit the
		/// content.
		/// </summary>
		Rect settingsRect = new Rect(260, 120, 420, 10);
		Rect debugRect = new Rect(700, 120, 420, 10);
		RealAirglowAddon addon;
		ApplicationLauncherButton button;
		bool showSettings, showDebug;
		bool locked;
		bool dirty;
		float saveAt;
		string masterText = "", f107Text = "";

		void Start() {
			addon = GetComponent<RealAirglowAddon>();
			// The text fields keep their own strings and are rewritten only when the value changes
			// through a slider, preset, Set or reset. Without this, typed text would be
			// overwritten every frame.
			masterText = Percent(addon.Controls.MasterTarget);
			f107Text = addon.Options.F107.ToString("0.#", CultureInfo.InvariantCulture);
			GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
			if (ApplicationLauncher.Ready) AddButton();
		}

		void AddButton() {
			// AddButton can run both directly from Start and from the ready event, so the null
			// check prevents a second button.
			if (button != null || ApplicationLauncher.Instance == null) return;
			Texture2D icon = GameDatabase.Instance.GetTexture("RealAirglow/Icons/toolbar", false);
			button = ApplicationLauncher.Instance.AddModApplication(
				() => SetSettings(true), () => SetSettings(false), null, null, null, null,
				ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW
					| ApplicationLauncher.AppScenes.TRACKSTATION,
				icon != null ? icon : Texture2D.whiteTexture);
		}

		/// <summary>
		/// The debug window is drawn only while settings are shown, so closing settings also clears
		/// showDebug.
		/// </summary>
		void SetSettings(bool on) { showSettings = on; if (!on) showDebug = false; }

		internal void ToggleSettings() {
			showSettings = !showSettings;
			if (button != null) {
				// Keeps the launcher button's on/off state matching the window when it is toggled
				// from outside the button.
				if (showSettings) button.SetTrue(false);
				else button.SetFalse(false);
			}
		}

		void Update() {
			// Unscaled time keeps pause and time warp from changing the one-second save delay.
			if (dirty && Time.unscaledTime >= saveAt) { addon.Save(); dirty = false; }
		}

		void MarkDirty() { dirty = true; saveAt = Time.unscaledTime + 1f; }

		void OnGUI() {
			if (addon == null || addon.Controls == null) return;
			if (showSettings)
				settingsRect = GUILayout.Window(SettingsId, settingsRect, DrawSettings, "RealAirglow");
			if (showSettings && showDebug)
				debugRect = GUILayout.Window(DebugId, debugRect, DrawDebug, "RealAirglow debug");
			Vector2 mouse = Event.current.mousePosition;
			// The lock is set or removed only when the hover state changes, so InputLockManager is
			// not called every frame.
			bool locks = (showSettings && settingsRect.Contains(mouse))
				|| (showSettings && showDebug && debugRect.Contains(mouse));
			if (locks && !locked) {
				InputLockManager.SetControlLock(ControlTypes.ALLBUTCAMERAS, LockId);
				locked = true;
			} else if (!locks && locked) {
				InputLockManager.RemoveControlLock(LockId);
				locked = false;
			}
		}

		// Sliders are logarithmic over their whole range, with a separate off lane
		// under 2 %. Steps are chosen from the new value's decade so a slider move
		// applies once instead of oscillating.
		const float SliderOff = 0.02f;
		const double MasterMin = 1e-3, MasterMax = DisplayControls.MaxMultiplier;
		const double LayerMin = 0.01, LayerMax = DisplayControls.MaxLayerMultiplier;

		/// <summary>
		/// Zero or negative values map to 0, in the off lane. Positive values are clamped to at
		/// least min and mapped logarithmically onto 0.02..1, so min gives 0.02 and max gives 1.
		/// FromSlider inverts this: any position below 0.02 returns 0, and 0.51 returns the
		/// geometric mean √(min·max).
		/// </summary>
		static float ToSlider(double v, double min, double max) {
			if (v <= 0) return 0;
			return SliderOff + (1 - SliderOff)
				* (float)(Math.Log(Math.Max(v, min) / min) / Math.Log(max / min));
		}
		static double FromSlider(float s, double min, double max) {
			if (s < SliderOff) return 0;
			return min * Math.Pow(max / min, (s - SliderOff) / (1 - SliderOff));
		}
		static float MasterToSlider(double m) { return ToSlider(m, MasterMin, MasterMax); }
		static double SliderToMaster(float s) { return FromSlider(s, MasterMin, MasterMax); }
		static float LayerToSlider(double l) { return ToSlider(l, LayerMin, LayerMax); }
		static double SliderToLayer(float s) { return FromSlider(s, LayerMin, LayerMax); }

		static string Percent(double v) {
			double p = v * 100;
			// The number of decimals shrinks as the value grows: 250 → "250", 12.34 → "12.3",
			// 1.234 → "1.23".
			return p.ToString(p >= 100 ? "0" : p >= 10 ? "0.#" : "0.##", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Rounds to three significant figures: 0.012345 has floor(log10) = −2, giving 4 digits and
		/// 0.0123. The digit count is clamped to 0..15, the range Math.Round accepts, so 12345
		/// stays 12345.
		/// </summary>
		static double Round3(double v) {
			if (v <= 0) return 0;
			int digits = 2 - (int)Math.Floor(Math.Log10(v));
			return Math.Round(v, Math.Max(0, Math.Min(15, digits)));
		}

		void DrawSettings(int id) {
			var c = addon.Controls;
			GUILayout.BeginVertical();
			bool enabled = GUILayout.Toggle(c.Enabled, " Airglow on");
			if (enabled != c.Enabled) { c.Enabled = enabled; MarkDirty(); }
			RuntimeOptions opt = addon.Options;
			bool outshine = GUILayout.Toggle(opt.Outshine, " Outshined by sunlight (fades through twilight)");
			if (outshine != opt.Outshine) { opt.Outshine = outshine; MarkDirty(); }
			double ev = DisplayControls.ExposureValue(c.MasterTarget);
			GUILayout.Label("Master intensity: "
				+ Percent(c.MasterTarget) + " % of photographic  ("
				+ (double.IsNegativeInfinity(ev) ? "off"
					: ev.ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + " EV") + ")");
			GUILayout.BeginHorizontal();
			float ms = GUILayout.HorizontalSlider(MasterToSlider(c.MasterTarget), 0, 1, GUILayout.Width(300));
			double nm = SliderToMaster(ms);
			// Both tests must pass: the new value differs, and the slider really moved away from
			// the position of the stored value. Together with Round3, this keeps the round trip
			// between value and slider from rewriting the master every frame.
			if (Math.Abs(nm - c.MasterTarget) > 1e-4 && Math.Abs(ms - MasterToSlider(c.MasterTarget)) > 1e-4) {
				c.SetMaster(Round3(nm), false);
				masterText = Percent(c.MasterTarget);
				MarkDirty();
			}
			masterText = GUILayout.TextField(masterText, GUILayout.Width(50));
			// The input is in percent. An unparseable entry does nothing, and after a successful
			// Set the text is rebuilt from the stored value.
			if (GUILayout.Button("Set", GUILayout.Width(40)) && double.TryParse(masterText,
					NumberStyles.Float, CultureInfo.InvariantCulture, out double okM)) {
				c.SetMaster(okM / 100, false);
				masterText = Percent(c.MasterTarget);
				MarkDirty();
			}
			GUILayout.EndHorizontal();
			GUILayout.BeginHorizontal();
			for (int i = 0; i < DisplayControls.Presets.Length; i++) {
				var p = DisplayControls.Presets[i];
				if (GUILayout.Button(p.Name + " (" + Percent(p.Master) + "%)")) {
					c.ApplyPreset(i);
					masterText = Percent(c.MasterTarget);
					MarkDirty();
				}
			}
			GUILayout.EndHorizontal();
			GUILayout.Space(6);
			GUILayout.Label("Per-layer intensity (final = master × layer)");
			foreach (string g in DisplayControls.Groups) {
				double t = c.GetGroupTarget(g);
				GUILayout.Label(DisplayControls.GroupLabels[g] + ": " + Percent(t)
					+ " %  (final " + Percent(c.MasterTarget * t) + " %)");
				float ls = LayerToSlider(t), lv = GUILayout.HorizontalSlider(ls, 0, 1);
				// The group target is written only when the slider moves by more than 1e-4 from
				// the position of its current value.
				if (Math.Abs(lv - ls) > 1e-4) { c.SetGroup(g, Round3(SliderToLayer(lv)), false); MarkDirty(); }
			}
			GUILayout.Space(6);
			GUILayout.BeginHorizontal();
			if (GUILayout.Button("Reset to defaults")) {
				c.ResetToDefaults();
				masterText = Percent(c.MasterTarget);
				MarkDirty();
			}
			if (GUILayout.Button(showDebug ? "Hide debug" : "Debug…")) showDebug = !showDebug;
			GUILayout.EndHorizontal();
			GUILayout.Label("Alt+" + addon.Options.HotkeyKey + " toggles this window.");
			GUILayout.EndVertical();
			GUI.DragWindow();
		}

		void DrawDebug(int id) {
			RuntimeOptions opt = addon.Options;
			GUILayout.BeginVertical();
			GUILayout.Label("Spectral response");
			GUILayout.BeginHorizontal();
			foreach (SpectralMode mi in Enum.GetValues(typeof(SpectralMode))) {
				// The toggles are drawn as buttons, and a click acts only on a mode other than the
				// current one.
				if (GUILayout.Toggle(opt.Mode == mi, mi.ToString(), "Button") && opt.Mode != mi) {
					opt.Mode = mi; MarkDirty();
				}
			}
			GUILayout.EndHorizontal();
			bool ext = GUILayout.Toggle(opt.Extinction, " Lower-atmosphere extinction");
			if (ext != opt.Extinction) { opt.Extinction = ext; MarkDirty(); }
			GUILayout.BeginHorizontal();
			GUILayout.Label("Exposure", GUILayout.Width(70));
			foreach (ExposureMode em in Enum.GetValues(typeof(ExposureMode))) {
				if (GUILayout.Toggle(opt.Exposure == em, em == ExposureMode.Auto
						? "Auto (metered)" : "Fixed (ISS night)", "Button") && opt.Exposure != em) {
					opt.Exposure = em; MarkDirty();
				}
			}
			GUILayout.EndHorizontal();
			GUILayout.Label(string.Format(
				"Metered scene luminance {0:G3} cd/m², exposure {1:G3} % of ISS night",
				addon.Meter.AverageLuminance, addon.CurrentExposure / CameraExposure.IssD4.Scale * 100));
			GUILayout.BeginHorizontal();
			GUILayout.Label("F10.7 (sfu)", GUILayout.Width(90));
			f107Text = GUILayout.TextField(f107Text, GUILayout.Width(60));
			if (GUILayout.Button("Set", GUILayout.Width(40)) && double.TryParse(f107Text,
					NumberStyles.Float, CultureInfo.InvariantCulture, out double f107)) {
				// Negative input is stored as 0. Values outside 65–230 are kept, with a warning
				// label only.
				opt.F107 = Math.Max(0, f107);
				MarkDirty();
			}
			if (opt.F107 < 65 || opt.F107 > 230)
				GUILayout.Label("outside data range 65-230");
			GUILayout.EndHorizontal();
			GUILayout.Label("Local camera, behind-atmosphere part (before clouds): " + opt.LocalEvent);
			if (GUILayout.Button("Next local event")) { opt.LocalEvent = Next(opt.LocalEvent); MarkDirty(); }
			GUILayout.Label("Local camera, in-front part (after clouds): " + opt.FrontEvent);
			if (GUILayout.Button("Next front event")) { opt.FrontEvent = Next(opt.FrontEvent); MarkDirty(); }
			GUILayout.Label("Composite event (scaled camera): " + opt.ScaledEvent);
			if (GUILayout.Button("Next scaled event")) { opt.ScaledEvent = Next(opt.ScaledEvent); MarkDirty(); }
			GUILayout.Space(6);
			DrawReadout();
			GUILayout.EndVertical();
			GUI.DragWindow();
		}

		static CameraEvent Next(CameraEvent e) {
			// IndexOf gives −1 for an event not in Events, so Next returns the first entry; the
			// last entry wraps to the first.
			int i = System.Array.IndexOf(Events, e);
			return Events[(i + 1) % Events.Length];
		}

		void DrawReadout() {
			// The camera is found by name according to LocalViewWanted, and isScaled is then read
			// back from the name that was found.
			Camera cam = Camera.allCameras.FirstOrDefault(x =>
				x.name == (AirglowRenderer.LocalViewWanted ? "Camera 00" : "Camera ScaledSpace"));
			if (cam == null) { GUILayout.Label("no camera"); return; }
			bool isScaled = cam.name == "Camera ScaledSpace";
			AirglowRenderer.ViewOrigin(addon.Body, cam, isScaled, out Double3 origin, out _);
			Vector3 fwd = cam.transform.forward;
			// The ray has no distance limit. The lower atmosphere is passed only when extinction
			// is on, and null otherwise.
			AirglowIntegrator.LayerResult[] res = AirglowIntegrator.Integrate(
				new Vec3(origin.x, origin.y, origin.z), new Vec3(fwd.x, fwd.y, fwd.z),
				addon.Body.Radius / 1000.0, addon.Model.Layers,
				addon.Options.Extinction ? addon.Model.Lower : null,
				addon.Options.F107, addon.Model.F107Reference, double.PositiveInfinity);
			double altKm = Math.Sqrt(origin.x * origin.x + origin.y * origin.y
				+ origin.z * origin.z) - addon.Body.Radius / 1000.0;
			GUILayout.Label(string.Format(
				"Screen centre, camera altitude {0:F1} km (no outshining, no display scaling):", altKm));
			double total = 0;
			foreach (string g in DisplayControls.Groups) {
				double r = 0, lum = 0;
				// res is indexed in step with Model.Layers. For each group, ColumnR and the
				// luminance of the camera RGB are summed with the same weights as the binder's
				// Luma constants.
				for (int l = 0; l < res.Length; l++) {
					if (addon.Model.Layers[l].Group != g) continue;
					r += res[l].ColumnR;
					lum += res[l].CameraRGB[0] * 0.2126729
						+ res[l].CameraRGB[1] * 0.7151522
						+ res[l].CameraRGB[2] * 0.072175;
				}
				total += lum;
				GUILayout.Label(string.Format("  {0,-9} {1,12:G4} R   {2:G3} cd/m²", g, r, lum));
			}
			GUILayout.Label(string.Format("  total luminance {0:G3} cd/m² → {1:G3} of saturation at 100 % master",
				total, total * addon.CurrentExposure));
		}

		void OnDestroy() {
			// Removes the event handler, the button and any held lock, so game input is not left
			// locked after the window goes away.
			GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
			if (button != null && ApplicationLauncher.Instance != null)
				ApplicationLauncher.Instance.RemoveModApplication(button);
			if (locked) InputLockManager.RemoveControlLock(LockId);
		}
	}
}
