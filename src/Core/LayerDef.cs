using System;

namespace RealAirglow.Core
{
	// One catalogue layer. Geometry is fixed; only the intensity is scaled at run time.
	// Spectral data sits next to it because three colour modes read it and nothing else needs it.
	public sealed class LayerDef
	{
		const double Ln2 = 0.69314718055994531;
		public const double SupportHwhm = 4.5;

		public string Name = "";
		public string Group = "";
		public bool Enabled = true;
		public double PeakKm, HwhmLowKm, HwhmHighKm, IntensityR, SolarCoefficient;
		public double[] CameraRGB = new double[3];
		public double[] CieRGB = new double[3];
		public double[] BinCameraRGB = new double[0];
		public double[] BinCieRGB = new double[0];
		public double[] BinScotopicY = new double[0];
		public double[] BinExtinction = new double[0];
		public double ScotopicY;
		public int BinCount => BinScotopicY.Length;

		/// <summary>
		/// The band spans 4.5 HWHM on each side, where the profile has dropped to 2^−20.25, about
		/// 8e−7 of the peak. The lower edge is clamped to the surface.
		/// </summary>
		public double BandLowKm => Math.Max(0, PeakKm - SupportHwhm * HwhmLowKm);
		public double BandHighKm => PeakKm + SupportHwhm * HwhmHighKm;

		public double Profile(double zKm)
		{
			double h = zKm < PeakKm ? HwhmLowKm : HwhmHighKm;
			double u = (zKm - PeakKm) / h;
			// Two half-Gaussians, normalised to a unit vertical column.
			double norm = 0.5 * Math.Sqrt(Math.PI / Ln2) * (HwhmLowKm + HwhmHighKm);
			// The exponent uses ln 2, so u = ±1 gives exactly half the peak. The HWHM values must
			// be positive.
			return Math.Exp(-Ln2 * u * u) / norm;
		}

		/// <summary>
		/// Linear in solar flux. For example, a coefficient of 0.5 with F10.7 = 200 against a
		/// reference of 100 gives 1.5 × IntensityR.
		/// </summary>
		public double IntensityAt(double f107, double f107Ref) =>
			IntensityR * (1 + SolarCoefficient * (f107 - f107Ref) / 100.0);
	}
}
