/*
 * Computes the airglow seen along one line of sight through thin spherical layers around a body
 * centred at the origin. Ray–sphere intersections give the stretches of each layer shell, and of
 * the lower-atmosphere shell, that the ray crosses before it hits the ground or reaches tLimitKm.
 * Each stretch is integrated with 64-point Gauss–Legendre nodes built once in the static
 * constructor. The lower-atmosphere stretches yield air, ozone and aerosol columns, which dim
 * every layer stretch lying behind them, per extinction bin, before the result is summed into
 * camera RGB. Positions are in kilometres and directions must be unit vectors.
 */
using System;
using System.Collections.Generic;

namespace RealAirglow.Core
{
    /// <summary>
    /// Integration optisch dünner Airglow-Schichten entlang einer Sichtlinie.
    /// </summary>
    public static class AirglowIntegrator
    {
        /// <summary>
        /// Shared nodes on [-1,1] and their weights, used by every integral in Integrate; they are
        /// only read after the static constructor fills them.
        /// </summary>
        static readonly double[] GlX, GlW;

        static AirglowIntegrator()
        {
            GaussLegendre(64, out GlX, out GlW);
        }

        /// <summary>
        /// Refines each root of the Legendre polynomial P_n by Newton steps from the guess
        /// cos(π(i+0.75)/(n+0.5)). It stops when a step falls below 1e-15 or after 100 passes.
        /// Guesses fall from near 1, so negating z returns x in ascending order. Each weight is
        /// 2/((1−z²)·P_n'(z)²), using the derivative from the last pass.
        /// </summary>
        public static void GaussLegendre(int n, out double[] x, out double[] w)
        {
            x = new double[n];
            w = new double[n];
            for (int i = 0; i < n; i++)
            {
                double z = Math.Cos(Math.PI * (i + 0.75) / (n + 0.5));
                double dp = 0;
                for (int it = 0; it < 100; it++)
                {
                    double p0 = 1, p1 = 0;
                    for (int j = 1; j <= n; j++)
                    {
                        double p2 = p1;
                        p1 = p0;
                        // Three-term recurrence j·P_j = (2j−1)·z·P_{j−1} − (j−1)·P_{j−2}; after
                        // the loop p0 is P_n and p1 is P_{n−1}, which the derivative on the next
                        // line needs.
                        p0 = ((2 * j - 1) * z * p1 - (j - 1) * p2) / j;
                    }
                    dp = n * (z * p0 - p1) / (z * z - 1);
                    double dz = p0 / dp;
                    z -= dz;
                    if (Math.Abs(dz) < 1e-15) break;
                }
                x[i] = -z;
                w[i] = 2 / ((1 - z * z) * dp * dp);
            }
        }

        /// <summary>Schnittintervall Strahl ∩ Kugel(nullpunkt r): t0 ≤ t1.</summary>
        public static bool Sphere(Vec3 o, Vec3 d, double r, out double t0, out double t1)
        {
            // Requires d of unit length: b is the projection of o on d, and perp is the offset
            // from the centre to the line. Tangent or missing rays return false. The t values may
            // be negative for spheres behind the origin. Example: o=(0,0,10), d=(0,0,−1), r=5
            // gives b=−10, pLen=0, q=5, so t0=5 and t1=15.
            double b = Vec3.Dot(o, d);
            var perp = o - d * b;
            double pLen = perp.Length;
            t0 = t1 = 0;
            if (pLen >= r)
                return false;
            double q = Math.Sqrt((r - pLen) * (r + pLen));
            t0 = -b - q;
            t1 = -b + q;
            return true;
        }

        /// <summary>Strahlintervalle in der Bandschale [rLo, rHi] bis tEnd. Für einen
        /// von außen blickenden Strahl sind das genau zwei (Ein-/Austritt).</summary>
        public static int BandIntervals(Vec3 o, Vec3 d, double rLo, double rHi, double tEnd,
            double[] a, double[] b)
        {
            // a and b must each hold at least two entries, the most this method writes.
            int n = 0;
            // Clamps a stretch to [0, tEnd], cutting off what lies behind the origin or past the
            // end, and drops it if nothing remains.
            void Add(double s, double m)
            {
                s = Math.Max(s, 0);
                m = Math.Min(m, tEnd);
                if (m > s) { a[n] = s; b[n] = m; n++; }
            }

            if (!Sphere(o, d, rHi, out double u0, out double u1))
                return 0;
            // If the ray also crosses the inner sphere, the shell splits around it. From outside,
            // u0<v0<v1<u1 gives [u0,v0] and [v1,u1]. From below rLo, u0 and v0 are negative, so
            // only [v1,u1] survives.
            if (Sphere(o, d, rLo, out double v0, out double v1))
            {
                Add(u0, v0);
                Add(v1, u1);
            }
            else
                Add(u0, u1);
            return n;
        }

        /// <summary>Erste Distanz zum Boden entlang des Strahls — die
        /// Sichtlinie darf nie hinter dem Körper hervorkommen.</summary>
        public static double PlanetHit(Vec3 o, Vec3 d, double radiusKm)
        {
            // Only a hit in front of the origin counts. An origin inside the sphere, or a sphere
            // behind it, gives infinity, so tEnd falls back to tLimitKm.
            return Sphere(o, d, radiusKm, out double t0, out _) && t0 > 0
                ? t0 : double.PositiveInfinity;
        }

        /// <summary>
        /// ColumnR is the Profile integral over all crossed stretches times IntensityAt. CameraRGB
        /// sums col × transmission × per-bin channel weight over the bins.
        /// </summary>
        public struct LayerResult
        {
            public double ColumnR;            // Säule entlang der Sichtlinie
            public double[] CameraRGB;        // Kamera-RGB nach Extinktion
        }

        /// <summary>
        /// Emission jeder Schicht entlang des Strahls, 64-Punkt-Gauß je durchlaufener
        /// Bandpartie; Kamera-RGB je Extinktions-Bin gedämpft durch die untere
        /// Atmosphäre vor der Schicht.
        /// </summary>
        public static LayerResult[] Integrate(Vec3 originKm, Vec3 dir, double radiusKm,
            IList<LayerDef> layers, LowerAtmosphereDef lower, double f107, double f107Ref,
            double tLimitKm = double.PositiveInfinity)
        {
            // Die Sichtlinie endet am Körper oder bei tLimitKm.
            double tEnd = Math.Min(PlanetHit(originKm, dir, radiusKm), tLimitKm);
            // One result per layer, in the order of layers.
            var res = new LayerResult[layers.Count];
            // Two slots each, because BandIntervals yields at most two stretches per shell.
            var t0A = new double[2];
            var t1A = new double[2];
            var ea = new double[2];
            var eb = new double[2];
            var nA = new double[2];
            var oA = new double[2];
            var mA = new double[2];

            int nLower = 0;
            if (lower != null)
            {
                // The inner radius sits 0.001 km below the surface. The lower shell therefore
                // splits only for rays that reach the ground, and those already end at tEnd.
                nLower = BandIntervals(originKm, dir, radiusKm - 0.001,
                    radiusKm + lower.TopKm, tEnd, ea, eb);
                for (int k = 0; k < nLower; k++)
                {
                    double half = 0.5 * (eb[k] - ea[k]);
                    double mid = 0.5 * (eb[k] + ea[k]);
                    for (int i = 0; i < GlX.Length; i++)
                    {
                        double t = mid + half * GlX[i];
                        double h = (originKm + dir * t).Length - radiusKm;
                        // Half-length times node weight, converted from km to metres, so the sums
                        // are densities integrated over metres. nA, oA and mA start at zero
                        // because they are allocated on each call.
                        double ds = half * GlW[i] * 1000.0;
                        nA[k] += lower.AirDensity(h) * ds;
                        oA[k] += lower.OzoneDensity(h) * ds;
                        mA[k] += lower.AerosolExtinction550(h) * ds;
                    }
                }
            }

            for (int li = 0; li < layers.Count; li++)
            {
                var l = layers[li];
                // Allocated before the Enabled check, so a disabled layer still returns a zero RGB
                // array and a ColumnR of 0.
                res[li].CameraRGB = new double[3];
                if (!l.Enabled)
                    continue;
                // Band heights are offsets above radiusKm.
                int bn = BandIntervals(originKm, dir, radiusKm + l.BandLowKm,
                    radiusKm + l.BandHighKm, tEnd, t0A, t1A);
                double scale = l.IntensityAt(f107, f107Ref);
                for (int k = 0; k < bn; k++)
                {
                    double half = 0.5 * (t1A[k] - t0A[k]);
                    double mid = 0.5 * (t1A[k] + t0A[k]);
                    double col = 0;
                    for (int i = 0; i < GlX.Length; i++)
                    {
                        double t = mid + half * GlX[i];
                        double h = (originKm + dir * t).Length - radiusKm;
                        // half·GlW maps the [-1,1] rule onto [t0,t1], so col is in Profile units
                        // times km.
                        col += l.Profile(h) * half * GlW[i];
                    }
                    col *= scale;
                    res[li].ColumnR += col;

                    double tauAir = 0, tauOzo = 0, tauAer = 0;
                    // A lower-atmosphere stretch counts only if it ends at or before this layer
                    // stretch starts, within 1e-3 km, so only air between the camera and the
                    // emission dims it. Example: a ray from space that crosses the lower
                    // atmosphere without reaching the ground gives no extinction for the entry
                    // stretch and all of it for the exit stretch.
                    for (int j = 0; j < nLower; j++)
                        if (eb[j] <= t0A[k] + 1e-3)
                        {
                            tauAir += nA[j];
                            tauOzo += oA[j];
                            tauAer += mA[j];
                        }
                    // BinExtinction holds the air, ozone and aerosol coefficients of each bin, and
                    // BinCameraRGB the three channel weights of each bin; both are indexed at
                    // 3·bi.
                    for (int bi = 0; bi < l.BinCount; bi++)
                    {
                        double trans = Math.Exp(-(l.BinExtinction[3 * bi] * tauAir
                                                + l.BinExtinction[3 * bi + 1] * tauOzo
                                                + l.BinExtinction[3 * bi + 2] * tauAer));
                        for (int k2 = 0; k2 < 3; k2++)
                            res[li].CameraRGB[k2] += col * trans * l.BinCameraRGB[3 * bi + k2];
                    }
                }
            }
            return res;
        }
    }
}
