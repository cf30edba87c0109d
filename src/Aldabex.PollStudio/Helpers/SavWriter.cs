// Writes SPSS system files (.sav, uncompressed) from the layout the PSPP manual documents.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Aldabex.PollStudio.Helpers
{
    public class SavVariable
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public bool IsString { get; set; }
        public Dictionary<string, string> ValueLabels { get; set; }
    }

    public static class SavWriter
    {
        const double SysMis = -double.MaxValue;
        static readonly Encoding Utf8 = new UTF8Encoding(false);
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly string[] Reserved = { "ALL", "AND", "BY", "EQ", "GE", "GT", "LE", "LT", "NE", "NOT", "OR", "TO", "WITH" };

        public static void Write(string path, IList<SavVariable> variables, IList<object[]> rows)
        {
            if (variables == null || variables.Count == 0) throw new ArgumentException("No variables.", "variables");
            rows = rows ?? new object[0][];
            int n = variables.Count, segs = 0;
            var width = new int[n]; var fmt = new int[n]; var index = new int[n];
            var longNames = new string[n]; var shortNames = new string[n];
            var usedLong = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var usedShort = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int j = 0; j < n; j++)
            {
                longNames[j] = Unique(Clean(variables[j].Name, 64, false), 64, usedLong);
                shortNames[j] = Unique(Clean(longNames[j], 8, true), 8, usedShort);
                if (variables[j].IsString)
                {
                    int w = 1;
                    foreach (var r in rows) w = Math.Max(w, Utf8.GetByteCount(Str(Cell(r, j))));
                    width[j] = Math.Min(w, 255);
                    fmt[j] = (1 << 16) | (width[j] << 8);
                }
                else
                {
                    int d = 0, w = 8;
                    foreach (var r in rows)
                    {
                        double x = Num(Cell(r, j));
                        if (x == SysMis) continue;
                        while (d < 6 && Math.Round(x, d) != x) d++;
                    }
                    foreach (var r in rows)
                    {
                        double x = Num(Cell(r, j));
                        if (x != SysMis) w = Math.Max(w, Math.Min(40, Math.Round(x, d).ToString("F" + d, Inv).Length));
                    }
                    fmt[j] = (5 << 16) | (w << 8) | d;
                }
                index[j] = segs + 1;
                segs += Segs(width[j]);
            }

            using (var bw = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536)))
            {
                Action<int> I = bw.Write;
                Action<double> D = bw.Write;
                Action<string, int, int> Pad = (s, max, len) =>
                {
                    byte[] b = Trunc(s, max);
                    bw.Write(b);
                    for (int k = b.Length; k < len; k++) bw.Write((byte)' ');
                };
                Action<int> Zeros = k => { for (; k > 0; k--) bw.Write((byte)0); };

                // File header record.
                Pad("$FL2", 4, 4);
                Pad("@(#) SPSS DATA FILE PollStudio", 60, 60);
                I(2); I(segs); I(0); I(0); I(rows.Count); D(100.0);
                DateTime now = DateTime.Now;
                Pad(now.ToString("dd MMM yy", Inv), 9, 9);
                Pad(now.ToString("HH:mm:ss", Inv), 8, 8);
                Pad("", 64, 64);
                Zeros(3);

                // Variable records, plus a continuation record for each further 8 bytes of a long string.
                for (int j = 0; j < n; j++)
                {
                    byte[] label = Trunc(variables[j].Label, 255);
                    I(2); I(width[j]); I(label.Length > 0 ? 1 : 0); I(0); I(fmt[j]); I(fmt[j]);
                    Pad(shortNames[j], 8, 8);
                    if (label.Length > 0) { I(label.Length); bw.Write(label); Zeros((4 - label.Length % 4) % 4); }
                    for (int k = 1; k < Segs(width[j]); k++) { I(2); I(-1); I(0); I(0); I(0); I(0); Pad("", 8, 8); }
                }

                // Value labels records (type 3) each followed by its variable index record (type 4).
                for (int j = 0; j < n; j++)
                {
                    var vl = variables[j].ValueLabels;
                    if (vl == null || vl.Count == 0 || width[j] > 8) continue;
                    var values = new List<byte[]>(); var labels = new List<byte[]>();
                    var seen = new HashSet<string>();
                    foreach (var kv in vl)
                    {
                        if (kv.Key == null) continue;
                        byte[] v;
                        if (width[j] == 0)
                        {
                            double x = Num(kv.Key);
                            if (x == SysMis) continue;
                            v = BitConverter.GetBytes(x);
                            if (!BitConverter.IsLittleEndian) Array.Reverse(v);
                        }
                        else
                        {
                            byte[] k = Utf8.GetBytes(kv.Key.TrimEnd(' '));
                            if (k.Length > width[j]) continue;
                            v = new byte[8];
                            for (int i = 0; i < 8; i++) v[i] = i < k.Length ? k[i] : (byte)' ';
                        }
                        if (!seen.Add(Convert.ToBase64String(v))) continue;
                        values.Add(v); labels.Add(Trunc(kv.Value, 120));
                    }
                    if (values.Count == 0) continue;
                    I(3); I(values.Count);
                    for (int i = 0; i < values.Count; i++)
                    {
                        bw.Write(values[i]); bw.Write((byte)labels[i].Length); bw.Write(labels[i]);
                        Zeros((8 - (labels[i].Length + 1) % 8) % 8);
                    }
                    I(4); I(1); I(index[j]);
                }

                // Machine integer info: version 1.0.0, machine -1, IEEE 754, compression 1, little-endian, UTF-8.
                I(7); I(3); I(4); I(8); I(1); I(0); I(0); I(-1); I(1); I(1); I(2); I(65001);
                // Machine floating-point info: sysmis, highest, lowest.
                I(7); I(4); I(8); I(3); D(SysMis); D(double.MaxValue); D(BitConverter.Int64BitsToDouble(unchecked((long)0xFFEFFFFFFFFFFFFEUL)));
                // Long variable names: SHORT=Long pairs separated by tabs.
                var names = new StringBuilder();
                for (int j = 0; j < n; j++) names.Append(j > 0 ? "\t" : "").Append(shortNames[j]).Append('=').Append(longNames[j]);
                byte[] nb = Utf8.GetBytes(names.ToString());
                I(7); I(13); I(1); I(nb.Length); bw.Write(nb);
                // Character encoding.
                I(7); I(20); I(1); I(5); Pad("UTF-8", 5, 5);
                // Dictionary termination.
                I(999); I(0);

                // Data: 8 bytes per numeric value, strings padded with spaces to whole 8-byte segments.
                foreach (var r in rows)
                    for (int j = 0; j < n; j++)
                    {
                        if (width[j] == 0) D(Num(Cell(r, j)));
                        else Pad(Str(Cell(r, j)), width[j], Segs(width[j]) * 8);
                    }
            }
        }

        static int Segs(int width) { return width == 0 ? 1 : (width + 7) / 8; }

        static object Cell(object[] r, int j) { return r == null || j >= r.Length ? null : r[j]; }

        static string Str(object o)
        {
            if (o == null || o is DBNull) return "";
            var f = o as IFormattable;
            return f != null ? f.ToString(null, Inv) : o.ToString();
        }

        static double Num(object o)
        {
            double x;
            if (o == null || o is DBNull) return SysMis;
            var s = o as string;
            if (s != null) { if (!double.TryParse(s, NumberStyles.Float, Inv, out x)) return SysMis; }
            else try { x = Convert.ToDouble(o, Inv); } catch (Exception) { return SysMis; }
            return double.IsNaN(x) || double.IsInfinity(x) ? SysMis : x;
        }

        // UTF-8 bytes of s, cut to at most max bytes without splitting a character.
        static byte[] Trunc(string s, int max)
        {
            byte[] b = Utf8.GetBytes(s ?? "");
            if (b.Length <= max) return b;
            int cut = max;
            while (cut > 0 && (b[cut] & 0xC0) == 0x80) cut--;
            Array.Resize(ref b, cut);
            return b;
        }

        // A valid variable name: letters, digits and _ (short names: upper-case ASCII only; long names also . @ # $).
        static string Clean(string name, int max, bool shortName)
        {
            var sb = new StringBuilder();
            foreach (char c in (name ?? "").Trim())
            {
                bool ok = shortName ? c < 128 && (char.IsLetterOrDigit(c) || c == '_')
                                    : char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '@' || c == '#' || c == '$';
                sb.Append(ok ? c : '_');
            }
            string s = shortName ? sb.ToString().ToUpperInvariant() : sb.ToString();
            if (s.Length == 0 || !(char.IsLetter(s[0]) || s[0] == '@') || Array.IndexOf(Reserved, s.ToUpperInvariant()) >= 0) s = "V" + s;
            s = Utf8.GetString(Trunc(s, max)).TrimEnd('.');
            return shortName ? s.TrimEnd('_') : s;
        }

        static string Unique(string s, int max, HashSet<string> used)
        {
            string r = s;
            for (int i = 2; !used.Add(r); i++)
            {
                string suffix = "_" + i;
                r = Utf8.GetString(Trunc(s, max - suffix.Length)) + suffix;
            }
            return r;
        }
    }
}
