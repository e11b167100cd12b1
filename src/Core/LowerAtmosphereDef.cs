using System;

namespace RealAirglow.Core
{
	// The lower atmosphere below the emission layers: air density from a polynomial in
	// log space, a Gaussian ozone profile scaled so that its vertical column equals the
	// given Dobson amount, and an exponential stratospheric aerosol layer.
	public sealed class LowerAtmosphereDef
	{
		public const double DobsonUnit = 2.686763e+20;       // molecules per m² per DU

		// Polynomial collection is in (z in km / TopKm) powers, ascending order.
		public double[] AirLogDensityPoly = new double[0];

		public double OzoneColumnDU = 300;
		public double OzonePeakKm = 22;
		public double OzoneFwhmKm = 15;

		public double AerosolTau550 = 0.05;
		public double AerosolScaleHeightKm = 1.2;

		public double TopKm = 60;

		public double AirDensity(double zKm)
		{
			// Coefficients are taken in ascending powers of z / TopKm. An empty array gives exp(0)
			// = 1 at every height.
			double x = zKm / TopKm, pow = 1, logRho = 0;
			foreach (double c in AirLogDensityPoly) {
				logRho += c * pow;
				pow *= x;
			}
			return Math.Exp(logRho);
		}

		public double OzoneDensity(double zKm)
		{
			double sigma = OzoneFwhmKm / 2.354820045;
			double column = OzoneColumnDU * DobsonUnit;
			double u = (zKm - OzonePeakKm) / sigma;
			// The column in per m² divided by sigma in metres gives a number density in per m³.
			// Its vertical integral equals the Dobson column.
			return column / (sigma * 1.0e3 * Math.Sqrt(2 * Math.PI)) * Math.Exp(-0.5 * u * u);
		}

		public double AerosolExtinction550(double zKm)
		{
			double h = AerosolScaleHeightKm * 1.0e3;
			// The extinction is in per metre and integrates from the surface upward to exactly
			// AerosolTau550. Heights below zero are held at the surface value.
			return AerosolTau550 / h * Math.Exp(-Math.Max(zKm, 0) * 1.0e3 / h);
		}
	}
}
