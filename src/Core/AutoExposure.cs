namespace RealAirglow.Core
{
    /// <summary>
    /// Reine Exposure-Math — testbar ohne Unity.
    /// </summary>
    public readonly struct CameraExposure
    {
        /// <summary>
        /// Dimensionless lens and sensor factor used together with the 78 divisor in Scale.
        /// </summary>
        public const double Q = 0.65;

        public readonly double Iso;
        public readonly double FNumber;
        public readonly double Seconds;

        public CameraExposure(double iso, double fNumber, double seconds)
        {
            Iso = iso;
            FNumber = fNumber;
            Seconds = seconds;
        }

        /// <summary>Shader-Skalierung aus ISO, Blende und Belichtungszeit.</summary>
        public double Scale => Q * Seconds / (FNumber * FNumber) * Iso / 78.0;

        /// <summary>ISO 12800, f/1.4, 1.3 s.</summary>
        public static readonly CameraExposure IssD4 = new CameraExposure(12800, 1.4, 1.3);
    }

    /// <summary>
    /// Kameraexposition gegen Dämmerung und Tageslicht. Reine Zahlen in cd/m².
    /// </summary>
    public static class AutoExposure
    {
        public const double Albedo = 0.29;

        public const double SolarIlluminance = 134634.0;

        /// <summary>Kalibrierkonstante K des Belichtungsmessers.</summary>
        public const double MeterK = 12.5;

        /// <summary>Leuchtdichte für 0 mag/arcsec² in cd/m².</summary>
        public const double MagZeroLuminance = 108_000;

        /// <summary>Dämmerungshelligkeit m = M0 + M1·(Z−95°) + M2·(Z−95°)²
        /// (mag pro arcsec²).</summary>
        public const double TwilightM0 = 11.84;
        public const double TwilightM1 = 1.518;
        public const double TwilightM2 = -0.057;

        /// <summary>Die Kurve wird jenseits dieses Bereichs geklemmt.</summary>
        public const double TwilightZMin = 95;
        public const double TwilightZMax = 105;

        /// <summary>Himmelsluminanz aus dem Sonnenzenitwinkel,
        /// L = 108 000 · 10^(−0,4·m(Z)) cd/m², Z auf [95°, 105°] geklemmt.</summary>
        public static double TwilightSkyLuminance(double sunZenithDeg)
        {
            // The clamp keeps the quadratic inside its fitted range. z is the offset from 95°,
            // between 0 and 10.
            double z = System.Math.Max(TwilightZMin, System.Math.Min(TwilightZMax, sunZenithDeg)) - TwilightZMin;
            double m = TwilightM0 + TwilightM1 * z + TwilightM2 * z * z;
            return MagZeroLuminance * System.Math.Pow(10.0, -0.4 * m);
        }

        /// <summary>Hintergrundluminanz: Dämmerungshimmel, bei höherer Sonne
        /// mindestens die sonnenbeschienene Oberfläche.</summary>
        public static double BackgroundLuminance(double sunZenithDeg)
        {
            double twi = TwilightSkyLuminance(sunZenithDeg);
            // At or beyond 95° the sun is taken as fully set, so only the twilight sky counts.
            return sunZenithDeg >= TwilightZMin
                ? twi
                : System.Math.Max(twi, SunlitSurfaceLuminance(
                                 System.Math.Cos(sunZenithDeg * System.Math.PI / 180.0)));
        }

        /// <summary>Anteil, mit dem der Hintergrund das Nacht-Preset nicht überstrahlt (≤ 1).</summary>
        public static double OutshineWeight(double sunZenithDeg, CameraExposure nightPreset)
        {
            // Equal to 1 while the background is no brighter than the night preset's metered
            // luminance, and it falls as 1/L above that.
            return System.Math.Min(1.0, MeteredLuminance(nightPreset) / BackgroundLuminance(sunZenithDeg));
        }

        /// <summary>Leuchtdichte einer sonnenbeschienenen Lambert-Fläche in cd/m².</summary>
        public static double SunlitSurfaceLuminance(double cosSunZenith)
            => SolarIlluminance * Albedo * System.Math.Max(cosSunZenith, 0.0) / System.Math.PI;

        /// <summary>Luminanz entlang eines Strahls: Oberfläche, wenn getroffen,
        /// sonst Himmel innerhalb der Atmosphäre, darüber 0.</summary>
        public static double RayLuminance(Vec3 camKm, Vec3 dir, double radiusKm,
            Vec3 sunDir, double atmosphereTopKm)
        {
            if (AirglowIntegrator.Sphere(camKm, dir, radiusKm, out double tSurf, out _)
                && tSurf > 0)
            {
                var hit = (camKm + dir * tSurf).Normalized;
                return SunlitSurfaceLuminance(Vec3.Dot(hit, sunDir));
            }
            double r = camKm.Length;
            if (r - radiusKm > atmosphereTopKm)
                return 0;
            // Uses the zenith at the camera position, not along the ray, so every sky ray inside
            // the atmosphere shares one value.
            double cosZ = Vec3.Dot(camKm * (1.0 / r), sunDir);
            return BackgroundLuminance(System.Math.Acos(System.Math.Max(-1.0,
                System.Math.Min(1.0, cosZ))) * 180.0 / System.Math.PI);
        }

        /// <summary>Gemessene Luminanz der Belichtung bei K = 12,5.</summary>
        public static double MeteredLuminance(CameraExposure e)
        {
            // Reflected-light meter equation L = K·N²/(t·S). For IssD4 that is
            // 12.5·1.96/(1.3·12800) ≈ 0.00147 cd/m².
            return MeterK * e.FNumber * e.FNumber / (e.Seconds * e.Iso);
        }

        /// <summary>Shader-Skalierung zur aktuellen Luminanz; die Belichtung öffnet
        /// nie weiter als das Nacht-Preset.</summary>
        public static double Scale(double averageLuminance, CameraExposure nightPreset)
        {
            double metered = MeteredLuminance(nightPreset);
            // The max with the metered value caps the scale at the preset's level in dark scenes.
            // At that floor, Q·K / (78·metered) equals the preset's CameraExposure.Scale.
            return CameraExposure.Q * MeterK / (78.0 * System.Math.Max(averageLuminance, metered));
        }
    }
}
