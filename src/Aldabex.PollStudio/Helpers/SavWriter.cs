// Writes SPSS system files (.sav, uncompressed) from the layout the PSPP manual documents.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Aldabex.PollStudio.Helpers
{
	/// <summary>
	/// One output column. IsString makes a string variable whose width comes from the data;
	/// ValueLabels keys are parsed as numbers for numeric variables and written as text for strings
	/// up to 8 bytes wide.
	/// </summary>
	public class SavVariable
	{
		public string Name { get; set; }
		public string Label { get; set; }
		public bool IsString { get; set; }
		public Dictionary<string, string> ValueLabels { get; set; }
	}

	public static class SavWriter
	{
		/// <summary>
		/// Every null, unparsable, NaN or infinite cell is written as this value, and the
		/// floating-point info record declares it as system-missing.
		/// </summary>
		const double SysMis = -double.MaxValue;
		static readonly Encoding Utf8 = new UTF8Encoding(false);
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		/// <summary>
		/// Padded with spaces at both ends so that Contains matches a name only as a whole word.
		/// </summary>
		const string Reserved = " ALL AND BY EQ GE GT LE LT NE NOT OR TO WITH ";

		/// <summary>
		/// Works in two passes. The first settles each variable's names, width, print format and
		/// the 1-based index of its first 8-byte segment. The second writes the header, the
		/// dictionary records and the data in that order. The header needs the segment total before
		/// any record is written, which is why widths are taken from all rows first.
		/// </summary>
		public static void Write(string path, IList<SavVariable> variables, IList<object[]> rows)
		{
			rows = rows ?? new object[0][];
			int n = variables.Count, segs = 0;
			var width = new int[n]; var fmt = new int[n]; var index = new int[n];
			var longName = new string[n]; var shortName = new string[n];
			var usedLong = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var usedShort = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			for (int j = 0; j < n; j++)
			{
				var v = variables[j];
				longName[j] = Unique(Clean(v.Name, 64, false), 64, usedLong);
				shortName[j] = Unique(Clean(longName[j], 8, true), 8, usedShort);
				// width[j] is set only for strings, so a numeric variable keeps width 0, which the
				// code below reads as numeric. w starts at 8 as the smallest numeric display width
				// and at 1 as the smallest string width.
				int w = v.IsString ? 1 : 8, d = 0;
				if (v.IsString)
				{
					foreach (var r in rows) w = Math.Max(w, Utf8.GetByteCount(Str(Cell(r, j))));
					width[j] = w = Math.Min(w, 255);
					// Format type 1 goes in the third byte and the width in the second, with no
					// decimals: width 12 gives 0x010C00.
					fmt[j] = 1 << 16 | w << 8;
				}
				else
				{   // F<w>.<d>, up to 6 decimals
					var xs = new List<double>();
					foreach (var r in rows) xs.Add(Num(Cell(r, j)));
					if (v.ValueLabels != null) foreach (var k in v.ValueLabels.Keys) xs.Add(Num(k));
					xs.RemoveAll(x => x == SysMis);
					// Decimals grow until every value rounds to itself, up to 6: the values 1.5
					// and 2.25 give d = 2.
					foreach (var x in xs) while (d < 6 && Math.Round(x, d) != x) d++;
					// The width is the longest formatted value, at least 8 and at most 40: with d
					// = 2, 123456.25 is nine characters, so w = 9.
					foreach (var x in xs) w = Math.Max(w, Math.Min(40, Math.Round(x, d).ToString("F" + d, Inv).Length));
					fmt[j] = 5 << 16 | w << 8 | d;
				}
				index[j] = segs + 1;
				// A numeric variable takes one segment, and a string takes one for each 8 bytes.
				segs += Segs(width[j]);
			}

			using (var bw = new BinaryWriter(File.Create(path)))
			{
				Action<int> I = bw.Write;
				Action<double> D = bw.Write;
				Action<string, int, int> Pad = (s, max, len) =>
				{
					byte[] b = Trunc(s, max);
					bw.Write(b); bw.Write(Utf8.GetBytes(new string(' ', len - b.Length)));
				};

				// File header
				Pad("$FL2@(#) SPSS DATA FILE PollStudio", 64, 64);
				// Layout code 2, the segment count, no compression, no weight variable, the case
				// count, and a bias of 100.
				I(2); I(segs); I(0); I(0); I(rows.Count); D(100.0);
				// The 17 date and time bytes are followed by 64 spaces, an empty file label, and
				// then three padding bytes.
				Pad(DateTime.Now.ToString("dd MMM yyHH:mm:ss", Inv), 17, 17 + 64); // date, time, label
				bw.Write(new byte[3]);

				// Variable records, plus one (type -1) per further 8 bytes of a string
				for (int j = 0; j < n; j++)
				{
					byte[] label = Trunc(variables[j].Label, 255);
					// Record type 2: the width (0 for numeric), a flag for a following label, no
					// missing values, then the print and write formats.
					I(2); I(width[j]); I(label.Length > 0 ? 1 : 0); I(0); I(fmt[j]); I(fmt[j]);
					Pad(shortName[j], 8, 8);
					// The label is zero-padded to a multiple of 4: a 5-byte label gets 3 bytes and
					// a 4-byte label gets none.
					if (label.Length > 0) { I(label.Length); bw.Write(label); bw.Write(new byte[3 - (label.Length + 3) % 4]); }
					// One continuation record follows for each segment after the first, so a
					// 20-byte string gets 2.
					for (int k = 1; k < Segs(width[j]); k++) { I(2); I(-1); I(0); I(0); I(0); I(0); Pad("", 0, 8); }
				}

				// Value labels (type 3) and their variable (type 4)
				for (int j = 0; j < n; j++)
				{
					// Value-label values are 8 bytes, so strings wider than 8 get no labels.
					if (variables[j].ValueLabels == null || width[j] > 8) continue;
					var labels = new Dictionary<string, byte[]>(); // base64(value) -> label
					foreach (var kv in variables[j].ValueLabels)
					{
						double x = Num(kv.Key);
						string key = kv.Key.TrimEnd(' ');
						// Numeric keys that do not parse, and string keys longer than the
						// variable, are dropped.
						if (width[j] == 0 ? x == SysMis : Utf8.GetByteCount(key) > width[j]) continue;
						// Numbers become their 8 IEEE bytes and strings are space-padded; Resize
						// cuts a padded multi-byte key back to 8 bytes.
						byte[] v = width[j] == 0 ? BitConverter.GetBytes(x) : Utf8.GetBytes(key.PadRight(8));
						Array.Resize(ref v, 8);
						// Keys are compared as the bytes they become, so for a numeric variable
						// "1" and "1.0" collide and the first label is kept.
						key = Convert.ToBase64String(v);
						if (!labels.ContainsKey(key)) labels[key] = Trunc(kv.Value, 120);
					}
					if (labels.Count == 0) continue;
					I(3); I(labels.Count);
					foreach (var e in labels)
					{
						bw.Write(Convert.FromBase64String(e.Key)); bw.Write((byte)e.Value.Length);
						// Each label is a length byte plus its text, zero-padded to a multiple of
						// 8: a 5-byte label takes 8 bytes in all.
						bw.Write(e.Value); bw.Write(new byte[7 - e.Value.Length % 8]);
					}
					// The type 4 record names the one variable by its first segment index.
					I(4); I(1); I(index[j]);
				}

				// Machine integer info (IEEE 754, little-endian, UTF-8), floating-point info
				I(7); I(3); I(4); I(8); I(1); I(0); I(0); I(-1); I(1); I(1); I(2); I(65001);
				I(7); I(4); I(8); I(3); D(SysMis); D(double.MaxValue);
				D(BitConverter.Int64BitsToDouble(unchecked((long)0xFFEFFFFFFFFFFFFEUL)));
				// Long variable names
				var names = new string[n];
				// Each pair is short=long: "1st answer" gives V1ST_ANS=V1st_answer.
				for (int j = 0; j < n; j++) names[j] = shortName[j] + "=" + longName[j];
				byte[] nb = Utf8.GetBytes(string.Join("\t", names));
				I(7); I(13); I(1); I(nb.Length); bw.Write(nb);
				// Character encoding, end of dictionary
				I(7); I(20); I(1); I(5); Pad("UTF-8", 5, 5);
				I(999); I(0);

				// Data
				foreach (var r in rows)
					for (int j = 0; j < n; j++)
						if (width[j] == 0) D(Num(Cell(r, j)));
						else Pad(Str(Cell(r, j)), width[j], Segs(width[j]) * 8);
			}
		}

		static int Segs(int width) => width == 0 ? 1 : (width + 7) / 8;

		/// <summary>
		/// A short or null row reads as null, which is then written as system-missing or as blanks.
		/// </summary>
		static object Cell(object[] r, int j) => r != null && j < r.Length ? r[j] : null;

		/// <summary>
		/// IFormattable values use the invariant culture, so 1.5 stays "1.5" in every locale.
		/// </summary>
		static string Str(object o) =>
			o == null || o is DBNull ? "" : o is IFormattable ? ((IFormattable)o).ToString(null, Inv) : o.ToString();

		static double Num(object o)
		{
			double x;
			if (o == null || o is DBNull) return SysMis;
			if (o is string) { if (!double.TryParse((string)o, NumberStyles.Float, Inv, out x)) return SysMis; }
			else try { x = Convert.ToDouble(o, Inv); } catch (Exception) { return SysMis; }
			return double.IsNaN(x) || double.IsInfinity(x) ? SysMis : x;
		}

		// UTF-8 bytes, cut to max bytes on a character boundary
		static byte[] Trunc(string s, int max)
		{
			byte[] b = Utf8.GetBytes(s ?? "");
			// When the text is too long, the loop steps back over continuation bytes so that no
			// character is split: cutting "aé" at 2 bytes keeps only "a".
			if (b.Length <= max) return b;
			while (max > 0 && (b[max] & 0xC0) == 0x80) max--;
			Array.Resize(ref b, max);
			return b;
		}

		// Valid name: a letter, then letters, digits, _ (long names also . @ # $)
		static string Clean(string name, int max, bool isShort)
		{
			var sb = new StringBuilder();
			// Short names keep only ASCII letters and digits; any other character becomes an
			// underscore.
			foreach (char c in (name ?? "").Trim())
				sb.Append(char.IsLetterOrDigit(c) && (c < 128 || !isShort) || !isShort && "@#$.".IndexOf(c) >= 0 ? c : '_');
			string s = isShort ? sb.ToString().ToUpperInvariant() : sb.ToString();
			// An empty name, a leading non-letter or a reserved word gets a V in front: "by"
			// becomes "Vby".
			if (s == "" || !char.IsLetter(s[0]) || Reserved.Contains(" " + s.ToUpperInvariant() + " ")) s = "V" + s;
			s = Utf8.GetString(Trunc(s, max)).TrimEnd('.');
			return isShort ? s.TrimEnd('_') : s;
		}

		static string Unique(string s, int max, HashSet<string> used)
		{
			string r = s;
			// On a clash the name is cut to leave room for _ and the counter: a second "QUESTION"
			// short name gives "QUESTI_2", and a third "SCORE" gives "SCORE_3".
			for (int i = 2; !used.Add(r); i++) r = Utf8.GetString(Trunc(s, max - 1 - i.ToString().Length)) + "_" + i;
			return r;
		}
	}
}
