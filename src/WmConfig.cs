/*
 * Holds the watermark settings with their defaults and stores them as key=value lines in
 * watermark.ini beside the running assembly. Save writes every field and escapes the text so line
 * breaks and '=' stay on one line. Load starts from the defaults and overrides each key it can
 * parse, clamping colour, opacity, spacing and angle into range. Lines splits the text for
 * drawing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace MoonshineWatermark
{
    public class WmConfig
    {
        public string Text = Environment.UserName;
        public string FontName = "Microsoft YaHei";
        public float FontSize = 13;
        public int R = 137, G = 11, B = 11;
        public double OpacityPct = 0.8; // 0~100
        public int HSpacing = 320, VSpacing = 180;
        public double Angle = -12;

        /// <summary>
        /// CRLF, CR and LF are treated alike. Null or empty Text gives a single empty line, so the
        /// array is never empty.
        /// </summary>
        public string[] Lines { get { return (Text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'); } }

        public static string ConfigPath
        {
            get
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return Path.Combine(dir, "watermark.ini");
            }
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Text=" + Escape(Text ?? ""));
            sb.AppendLine("FontName=" + FontName);
            // Decimals use the invariant culture so a comma-decimal locale still writes 13.5, and
            // Load reads it back with the same culture.
            sb.AppendLine("FontSize=" + FontSize.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("R=" + R);
            sb.AppendLine("G=" + G);
            sb.AppendLine("B=" + B);
            sb.AppendLine("OpacityPct=" + OpacityPct.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("HSpacing=" + HSpacing);
            sb.AppendLine("VSpacing=" + VSpacing);
            sb.AppendLine("Angle=" + Angle.ToString(CultureInfo.InvariantCulture));
            File.WriteAllText(ConfigPath, sb.ToString());
        }

        public static WmConfig Load()
        {
            WmConfig c = new WmConfig();
            // With no file, every field keeps its default, including the current user name as the
            // text.
            if (!File.Exists(ConfigPath)) return c;
            foreach (string line in File.ReadAllLines(ConfigPath))
            {
                int idx = line.IndexOf('=');
                // Lines with no '=' or an empty key are skipped. The value is everything after the
                // first '=', trimmed. A later duplicate key wins, and unknown keys are ignored.
                if (idx <= 0) continue;
                string key = line.Substring(0, idx).Trim();
                string val = line.Substring(idx + 1).Trim();
                double d;
                int i;
                switch (key)
                {
                    case "Text": c.Text = Unescape(val); break;
                    case "FontName": if (!string.IsNullOrEmpty(val)) c.FontName = val; break;
                    // FontSize is not clamped here; the dialog's 6–72 range limits it only when
                    // editing.
                    case "FontSize": if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) c.FontSize = (float)d; break;
                    case "R": if (int.TryParse(val, out i)) c.R = Math.Max(0, Math.Min(255, i)); break;
                    case "G": if (int.TryParse(val, out i)) c.G = Math.Max(0, Math.Min(255, i)); break;
                    case "B": if (int.TryParse(val, out i)) c.B = Math.Max(0, Math.Min(255, i)); break;
                    case "OpacityPct": if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) c.OpacityPct = Math.Max(0, Math.Min(100, d)); break;
                    // Spacing below 20 becomes 20, which keeps the overlay's tiling loops finite.
                    case "HSpacing": if (int.TryParse(val, out i)) c.HSpacing = Math.Max(20, i); break;
                    case "VSpacing": if (int.TryParse(val, out i)) c.VSpacing = Math.Max(20, i); break;
                    case "Angle": if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) c.Angle = Math.Max(-90, Math.Min(90, d)); break;
                }
            }
            return c;
        }

        /// <summary>
        /// '%' becomes %25 first so a literal escape sequence survives. Line breaks (CRLF, lone CR
        /// or LF, as Lines reads them) become %0A so multi-line Text fits on one INI line.
        /// </summary>
        private static string Escape(string s) { return s.Replace("%", "%25").Replace("=", "%3D").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "%0A"); }
        /// <summary>
        /// Reverses Escape with %25 handled last, so a decoded '%' cannot form a new sequence:
        /// "%253D" becomes the literal "%3D".
        /// </summary>
        private static string Unescape(string s) { return s.Replace("%3D", "=").Replace("%0A", "\n").Replace("%25", "%"); }
    }
}
