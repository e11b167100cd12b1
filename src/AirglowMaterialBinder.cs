/*
 * Copies a body's airglow model and the current camera view into shader properties and keywords on
 * a material. BindModel packs each layer's shape and its colour for the chosen spectral mode,
 * per-bin colour and extinction, the lower-atmosphere coefficients and the exposure constants.
 * BindView sets the camera position, forward vector, corner rays, scale, radius and sun direction.
 * The packing arrays are static and reused, so each BindModel call overwrites what the previous
 * one wrote. FrustumRays builds world-space corner rays from a Unity camera, and FullScreenQuad
 * makes a mesh in the ±1 square to draw with the material.
 */
using RealAirglow.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RealAirglow
{
	// Push a body model and a view onto the airglow material.
	public static class AirglowMaterialBinder
	{
		public const int MaxLayers = 12;
		public const int MaxBins = 12;
		const double Luma0 = 0.2126729;
		const double Luma1 = 0.7151522;
		const double Luma2 = 0.072175;

		public static void BindModel(Material m, BodyAirglow body,
				Func<string, double> displayScale, double f107, SpectralMode mode,
				bool extinction, bool outshine, double exposure, bool gammaSpace)
		{
			// Per layer: where (and how broadly) it sits, and its peak emission: the
			// intensity times the display scale over the profile's column.
			int n = Math.Min(body.Layers.Count, MaxLayers);
			// The loop covers every slot up to MaxLayers so that slots past the body's layer count
			// get a zero shape, and therefore zero amplitude, in the reused static array.
			for (int l = 0; l < MaxLayers; l++) {
				if (l >= n) { shape[l] = Vector4.zero; continue; }
				LayerDef layer = body.Layers[l];
				// This is the same column normalisation as LayerDef.Profile. With both half widths
				// at 4 km, norm = 0.5·2.1289·8 ≈ 8.52 km, so amp is the peak per-km emission that
				// integrates back to the scaled intensity.
				double norm = 0.5 * Math.Sqrt(Math.PI / Math.Log(2))
					* (layer.HwhmLowKm + layer.HwhmHighKm);
				double amp = layer.Enabled
					? layer.IntensityAt(f107, body.F107Reference) * displayScale(layer.Group) / norm
					: 0;
				shape[l] = new Vector4((float)layer.PeakKm, (float)layer.HwhmLowKm,
					(float)layer.HwhmHighKm, (float)amp);
				// Groups missing from ScienceColours leave science at its default all-zero colour,
				// so in Science mode those layers come out black.
				ScienceColours.TryGetValue(layer.Group, out Color science);
				colour[l] = ModeColour(mode, layer.CameraRGB, 0, layer.CieRGB,
					layer.ScotopicY, science);
				// Bins are clipped to MaxBins and flattened as l·MaxBins+b, so layer 2, bin 5
				// lands at index 29. The RGB and extinction arrays hold triplets, which is why
				// they are read at offset 3·b.
				int bins = Math.Min(layer.BinCount, MaxBins);
				for (int b = 0; b < MaxBins; b++) {
					int i = l * MaxBins + b;
					if (b >= bins) { binColour[i] = Vector4.zero; binExt[i] = Vector4.zero; continue; }
					binColour[i] = ModeColour(mode, layer.BinCameraRGB, 3 * b,
						layer.BinCieRGB, layer.BinScotopicY[b], science);
					binExt[i] = new Vector4(
						(float)layer.BinExtinction[3 * b],
						(float)layer.BinExtinction[3 * b + 1],
						(float)layer.BinExtinction[3 * b + 2], 0);
				}
			}
			// _BinCount is the largest clipped bin count over the active layers. Layers with fewer
			// bins carry zeroed slots past their own count.
			int maxSub = 0;
			for (int l = 0; l < n; l++) maxSub = Math.Max(maxSub,
				Math.Min(body.Layers[l].BinCount, MaxBins));
			m.SetInt("_LayerCount", n);
			m.SetVectorArray("_LayerShape", shape);
			m.SetVectorArray("_LayerColour", colour);
			m.SetInt("_BinCount", maxSub);
			m.SetVectorArray("_BinColour", binColour);
			m.SetVectorArray("_BinExtinction", binExt);
			double[] poly = body.Lower.AirLogDensityPoly;
			// Missing coefficients read as 0, so a polynomial with fewer than six terms is padded;
			// terms past the sixth are not sent. _AirPoly1.z carries TopKm, the height that
			// normalises z in the polynomial.
			double k(int i) => i < poly.Length ? poly[i] : 0;
			m.SetVector("_AirPoly0", new Vector4((float)k(0), (float)k(1), (float)k(2), (float)k(3)));
			m.SetVector("_AirPoly1", new Vector4((float)k(4), (float)k(5), (float)body.Lower.TopKm, 0));
			// The column is converted to molecules per m², and the FWHM is divided by 2√(2 ln 2)
			// to give the Gaussian sigma, as OzoneDensity does; 15 km gives about 6.37 km.
			m.SetVector("_Ozone", new Vector4((float)(body.Lower.OzoneColumnDU * LowerAtmosphereDef.DobsonUnit),
				(float)body.Lower.OzonePeakKm, (float)(body.Lower.OzoneFwhmKm / 2.354820045), 0));
			m.SetVector("_Aerosol", new Vector4((float)body.Lower.AerosolTau550,
				(float)body.Lower.AerosolScaleHeightKm, 0, 0));
			m.SetFloat("_Exposure", (float)exposure);
			m.SetFloat("_GammaSpace", gammaSpace ? 1 : 0);
			m.SetVector("_Outshine", new Vector4((float)AutoExposure.MeteredLuminance(CameraExposure.IssD4),
				(float)AutoExposure.SunlitSurfaceLuminance(1.0), (float)AutoExposure.MagZeroLuminance, 10));
			m.SetVector("_TwilightFit", new Vector4((float)AutoExposure.TwilightM0, (float)AutoExposure.TwilightM1,
				(float)AutoExposure.TwilightM2, (float)AutoExposure.TwilightZMin));
			// Each of the three listed modes enables its own keyword and disables the other two.
			SetKeyword(m, "MODE_CAMERA", mode == SpectralMode.Camera);
			SetKeyword(m, "MODE_EYE", mode == SpectralMode.Eye);
			SetKeyword(m, "MODE_SCIENCE", mode == SpectralMode.Science);
			SetKeyword(m, "EXTINCTION_ON", extinction);
			SetKeyword(m, "OUTSHINE_ON", outshine);
		}

		public static void BindView(Material m, AirglowView v, double radiusKm, bool useDepth)
		{
			m.SetVector("_CamPosKm", new Vector4((float)v.CamPosKm.x, (float)v.CamPosKm.y,
				(float)v.CamPosKm.z, 0));
			m.SetVector("_CamForward", v.CamForward);
			m.SetVectorArray("_FrustumRays", new[] {(Vector4)v.FrustumRays[0],
				(Vector4)v.FrustumRays[1], (Vector4)v.FrustumRays[2], (Vector4)v.FrustumRays[3]});
			m.SetFloat("_WorldUnitKm", v.WorldUnitKm);
			m.SetFloat("_RadiusKm", (float)radiusKm);
			m.SetVector("_SunDir", v.SunDir);
			SetKeyword(m, "USE_DEPTH", useDepth);
		}

		// Frustum corner rays in world space.
		public static Vector3[] FrustumRays(Camera cam)
		{
			var local = new Vector3[4];
			// The corners are taken at distance 1 over the whole viewport in camera space.
			// TransformVector applies rotation and scale but no translation, so the results are
			// directions, not points.
			cam.CalculateFrustumCorners(new Rect(0, 0, 1, 1), 1.0f, Camera.MonoOrStereoscopicEye.Mono, local);
			for (int i = 0; i < 4; i++) local[i] = cam.transform.TransformVector(local[i]);
			return local;
		}

		public static Mesh FullScreenQuad()
		{
			var mesh = new Mesh { name = "RealAirglow quad" };
			mesh.vertices = new[] { new Vector3(-1, -1, 0), new Vector3(-1, 1, 0), new Vector3(1, 1, 0), new Vector3(1, -1, 0) };
			mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
			// The very large bounds keep culling from dropping the quad wherever the camera is.
			mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1e9f);
			return mesh;
		}

		static readonly Vector4[] shape = new Vector4[MaxLayers];
		static readonly Vector4[] colour = new Vector4[MaxLayers];
		static readonly Vector4[] binColour = new Vector4[MaxLayers * MaxBins];
		static readonly Vector4[] binExt = new Vector4[MaxLayers * MaxBins];

		public static readonly Dictionary<string, Color> ScienceColours = new Dictionary<string, Color> {
			{"green", new Color(0.1f, 1f, 0.1f)},
			{"red", new Color(1f, 0.1f, 0.1f)},
			{"OH", new Color(1f, 0.6f, 0f)},
			{"Na", new Color(1f, 1f, 0f)},
			{"continuum", new Color(0.3f, 0.5f, 1f)},
			{"O2", new Color(0.8f, 0.2f, 1f)},
		};

		/// <summary>
		/// o is the offset of the RGB triplet inside the arrays. Eye returns the CIE triple with
		/// the scotopic value in w. Science reduces the camera RGB to luminance using the Luma
		/// weights and tints it with the group colour. Camera and any other mode pass the camera
		/// RGB straight through.
		/// </summary>
		static Vector4 ModeColour(SpectralMode mode, double[] cam, int o, double[] cie, double scot, Color science)
		{
			switch (mode) {
				case SpectralMode.Eye: return new Vector4((float)cie[o], (float)cie[o + 1], (float)cie[o + 2], (float)scot);
				case SpectralMode.Science: {
					double lum = cam[o] * Luma0 + cam[o + 1] * Luma1 + cam[o + 2] * Luma2;
					return new Vector4((float)(science.r * lum), (float)(science.g * lum), (float)(science.b * lum), 0);
				}
				default: return new Vector4((float)cam[o], (float)cam[o + 1], (float)cam[o + 2], 0);
			}
		}

		static void SetKeyword(Material m, string k, bool on)
		{
			if (on) m.EnableKeyword(k); else m.DisableKeyword(k);
		}
	}
}
