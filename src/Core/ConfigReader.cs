/*
 * Turns a bracketed text config into a BodyAirglow. TextConfigNode.Parse builds a tree of named
 * nodes holding key=value pairs. ConfigReader.Read walks that tree through IConfigView, reading
 * the body-level keys, the first LOWER_ATMOSPHERE node and every LAYER node. Missing or
 * unparseable scalars fall back to defaults, while malformed or wrongly sized lists throw
 * FormatException. Every layer's per-bin arrays must match the bin count implied by
 * extinctionBins_nm.
 */
using System;
using System.Globalization;
using System.Linq;

namespace RealAirglow.Core
{
    /// <summary>Airglow-Konfiguration eines Körpers.</summary>
    public sealed class BodyAirglow
    {
        public string Body = "Earth";
        public double F107Reference = 100.0;
        /// <summary>
        /// Bin edges in nm: n edges make n−1 bins, and every layer's bin arrays must fit that
        /// count.
        /// </summary>
        public double[] ExtinctionBinsNm = new double[0];
        public LowerAtmosphereDef Lower = new LowerAtmosphereDef();
        public System.Collections.Generic.List<LayerDef> Layers = new System.Collections.Generic.List<LayerDef>();
        /// <summary>defaultMasterIntensity; null, wenn nicht gesetzt.</summary>
        public double? DefaultMaster;
    }

    /// <summary>
    /// Liest die Airglow-Konfiguration eines Körpers mit LOWER_ATMOSPHERE- und LAYER-Knoten.
    /// </summary>
    public static class ConfigReader
    {
        /// <summary>
        /// Cuts an inline "//" comment and trims whitespace. null stays null, so callers can supply
        /// defaults with ??.
        /// </summary>
        static string Strip(string s)
        {
            if (s == null)
                return null;
            int i = s.IndexOf("//", StringComparison.Ordinal);
            return (i >= 0 ? s.Substring(0, i) : s).Trim();
        }

        /// <summary>
        /// A missing key and text that does not parse as an invariant-culture number both yield
        /// fallback. For example "1,5" fails, since thousands separators are not allowed here.
        /// </summary>
        static double Num(IConfigView n, string key, double fallback)
        {
            var s = Strip(n.GetValue(key));
            return s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var v)
                ? v
                : fallback;
        }

        /// <summary>
        /// Reads a comma-separated invariant-culture list. An absent or empty value gives zeros of
        /// the expected length, or an empty array when expected is −1, which also skips the count
        /// check. A bad element, including an empty one from a trailing comma, makes double.Parse
        /// throw. A count that differs from a positive expected value throws too, e.g. cameraRGB =
        /// 1,2.
        /// </summary>
        static double[] Vec(IConfigView n, string key, int expected)
        {
            var s = Strip(n.GetValue(key));
            if (string.IsNullOrEmpty(s))
                return new double[Math.Max(expected, 0)];
            var v = s.Split(',')
                .Select(p => double.Parse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture))
                .ToArray();
            if (expected > 0 && v.Length != expected)
                throw new FormatException($"{key}: expected {expected} values, got {v.Length}");
            return v;
        }

        public static BodyAirglow Read(IConfigView node)
        {
            var body = new BodyAirglow
            {
                Body = Strip(node.GetValue("body")) ?? "Earth",
                F107Reference = Num(node, "f107Reference", 100.0),
            };
            // The raw value is checked, so DefaultMaster stays null when the key is absent. A
            // value that is present but unparseable becomes DisplayControls.DefaultMaster.
            if (node.GetValue("defaultMasterIntensity") != null)
                body.DefaultMaster = Num(node, "defaultMasterIntensity", DisplayControls.DefaultMaster);
            body.ExtinctionBinsNm = Vec(node, "extinctionBins_nm", -1);

            // Only the first LOWER_ATMOSPHERE node is read. Without one, Lower keeps the values it
            // was constructed with.
            var lowerNode = node.GetNodes("LOWER_ATMOSPHERE").FirstOrDefault();
            if (lowerNode != null)
            {
                body.Lower.AirLogDensityPoly = Vec(lowerNode, "airLogDensityPoly", -1);
                body.Lower.OzoneColumnDU = Num(lowerNode, "ozoneColumn_DU", 300.0);
                body.Lower.OzonePeakKm = Num(lowerNode, "ozonePeak_km", 22.0);
                body.Lower.OzoneFwhmKm = Num(lowerNode, "ozoneFwhm_km", 15.0);
                body.Lower.AerosolTau550 = Num(lowerNode, "aerosolTau550", 0.05);
                body.Lower.AerosolScaleHeightKm = Num(lowerNode, "aerosolScaleHeight_km", 1.2);
                body.Lower.TopKm = Num(lowerNode, "top_km", 60.0);
            }

            foreach (var ln in node.GetNodes("LAYER"))
            {
                // Only an enabled value equal to False, in any letter case, disables a layer; a
                // missing value or any other text leaves it on.
                var layer = new LayerDef
                {
                    Name = Strip(ln.GetValue("name")) ?? "",
                    Group = Strip(ln.GetValue("group")) ?? "",
                    Enabled = !string.Equals(Strip(ln.GetValue("enabled")), "False", StringComparison.OrdinalIgnoreCase),
                    PeakKm = Num(ln, "peak_km", 0),
                    HwhmLowKm = Num(ln, "hwhmLow_km", 1),
                    HwhmHighKm = Num(ln, "hwhmHigh_km", 1),
                    IntensityR = Num(ln, "intensity_R", 0),
                    SolarCoefficient = Num(ln, "solarCoefficient", 0),
                    CameraRGB = Vec(ln, "cameraRGB", 3),
                    CieRGB = Vec(ln, "cieRGB", 3),
                    ScotopicY = Num(ln, "scotopicY", 0),
                    BinCameraRGB = Vec(ln, "binCameraRGB", -1),
                    BinCieRGB = Vec(ln, "binCieRGB", -1),
                    BinScotopicY = Vec(ln, "binScotopicY", -1),
                    BinExtinction = Vec(ln, "binExtinction", -1),
                };
                // The layer is added before the check, but a mismatch throws out of Read, so the
                // body is never returned.
                body.Layers.Add(layer);

                // Example: edges 400,500,600,700 give 3 bins, so binScotopicY needs 3 values and
                // each of the other three bin arrays needs 9. With no edges, all four must be
                // empty.
                int bins = Math.Max(body.ExtinctionBinsNm.Length - 1, 0);
                if (layer.BinScotopicY.Length != bins || layer.BinCameraRGB.Length != 3 * bins
                    || layer.BinCieRGB.Length != 3 * bins || layer.BinExtinction.Length != 3 * bins)
                    throw new FormatException(
                        $"layer {layer.Name}: extinction bin arrays do not match {bins} bins");
            }

            return body;
        }
    }

    /// <summary>
    /// Minimaler Parser für das geklammerte Config-Format.
    /// </summary>
    public sealed class TextConfigNode : IConfigView
    {
        public readonly string Name;
        /// <summary>
        /// Stored as a list so duplicate keys and their order are kept; GetValue returns the first
        /// match.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> values
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
        private readonly System.Collections.Generic.List<TextConfigNode> nodes
            = new System.Collections.Generic.List<TextConfigNode>();

        private TextConfigNode(string name)
        {
            Name = name;
        }

        public string GetValue(string key)
            => values.Where(kv => kv.Key == key).Select(kv => kv.Value).FirstOrDefault();

        /// <summary>
        /// Child names must match exactly.
        /// </summary>
        public System.Collections.Generic.IEnumerable<IConfigView> GetNodes(string name)
            => nodes.Where(n => n.Name == name);

        /// <summary>
        /// Parses line by line. A brace counts only when it stands alone on its line, and a child
        /// takes its name from the last plain line before its "{", or "" if there is none. Lines
        /// starting with // are skipped, but inline comments stay in values for Strip to remove.
        /// Key and value split at the first '=', so values may contain '='. Trim also removes the
        /// '\r' of CRLF text.
        /// </summary>
        public static TextConfigNode Parse(string text)
        {
            var root = new TextConfigNode("root");
            var stack = new System.Collections.Generic.Stack<TextConfigNode>();
            stack.Push(root);
            string pendingName = null;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("//") || line.Length == 0)
                    continue;
                if (line == "{")
                {
                    var child = new TextConfigNode(pendingName ?? "");
                    stack.Peek().nodes.Add(child);
                    stack.Push(child);
                    pendingName = null;
                }
                else if (line == "}")
                {
                    stack.Pop();
                }
                else if (line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    stack.Peek().values.Add(new System.Collections.Generic.KeyValuePair<string, string>(
                        line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
                }
                else
                {
                    pendingName = line;
                }
            }
            // Nodes left unclosed at the end stay attached to their parents; the root is returned
            // regardless.
            return root;
        }
    }
}
