// Stand-in (stubs/) for the paid Aspose.Cells, reading and writing .xlsx through MiniExcel: only what PollStudio calls.
// No licence: SetLicense always refuses, and a saved workbook carries an "Evaluation Warning" sheet.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiniExcelLibs;
using MiniExcelLibs.OpenXml;

namespace Aspose.Cells
{
	public class License
	{
		public void SetLicense(string path) => throw Refused;
		static Exception Refused => new InvalidOperationException("The license is not valid (stand-in: no licence can be set)");
	}

	public class Workbook : IDisposable
	{
		public WorksheetCollection Worksheets { get; } = new WorksheetCollection();
		public Workbook() => Worksheets.Add("Sheet1");
		public Workbook(string path) { using (var s = File.OpenRead(path)) Load(s); }
		public Workbook(Stream stream) => Load(stream);
		public void Dispose() { }

		/// <summary>
		/// Reads only the .xlsx format, values without formatting, with row 0 being each sheet's
		/// first row; Aspose.Cells also opens other formats such as .xls and .csv.
		/// </summary>
		void Load(Stream stream)
		{
			var ms = new MemoryStream();
			stream.CopyTo(ms);
			foreach (var name in MiniExcel.GetSheetNames(ms))
			{
				var cells = Worksheets[Worksheets.Add(name)].Cells;
				ms.Position = 0;
				var rows = MiniExcel.Query(ms, false, name, ExcelType.XLSX).Cast<IDictionary<string, object>>().ToList();
				for (int r = 0; r < rows.Count; r++)
					foreach (var kv in rows[r].Where(kv => kv.Value != null)) cells[r, Cells.ColumnIndex(kv.Key)].Value = kv.Value;
			}
		}

		/// <summary>
		/// Always writes .xlsx, whatever the extension is, whereas Aspose.Cells picks the format
		/// from the extension.
		/// </summary>
		public void Save(string path)
		{
			var sheets = Worksheets.ToDictionary(w => w.Name, w => (object)w.Cells.Rows(), StringComparer.OrdinalIgnoreCase);
			sheets["Evaluation Warning"] = new[] { new Dictionary<string, object> { ["A"] = "Evaluation Only. Created with Aspose.Cells for .NET. (stand-in: no licence)" } };
			var plain = new OpenXmlConfiguration { AutoFilter = false, FreezeRowCount = 0, TableStyles = TableStyles.None };
			MiniExcel.SaveAs(path, sheets, false, excelType: ExcelType.XLSX, configuration: plain, overwriteFile: true);
		}
	}

	public class WorksheetCollection : List<Worksheet>
	{
		public Worksheet this[string name] => Find(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
		public int Add(string name) { Add(new Worksheet { Name = name }); return Count - 1; }
	}

	public class Worksheet
	{
		public string Name { get; set; }
		public Cells Cells { get; } = new Cells();
	}

	public class Cells
	{
		readonly Dictionary<(int r, int c), Cell> map = new Dictionary<(int, int), Cell>();
		public Cell this[int row, int column] => row < 0 || column < 0 ? throw new ArgumentOutOfRangeException()
			: map.TryGetValue((row, column), out var c) ? c : map[(row, column)] = new Cell();
		public int MaxDataRow => Used.Select(k => k.r).DefaultIfEmpty(-1).Max();
		public int MaxDataColumn => Used.Select(k => k.c).DefaultIfEmpty(-1).Max();
		IEnumerable<(int r, int c)> Used => map.Where(p => p.Value.Value != null).Select(p => p.Key);

		// for MiniExcel: every row keyed by column letters
		internal List<Dictionary<string, object>> Rows()
		{
			int rows = MaxDataRow + 1, cols = MaxDataColumn + 1;
			return Enumerable.Range(0, rows).Select(r => Enumerable.Range(0, cols)
				.ToDictionary(ColumnName, c => map.TryGetValue((r, c), out var x) ? x.Value : null)).ToList();
		}

		static string ColumnName(int c) => c < 26 ? ((char)('A' + c)).ToString() : ColumnName(c / 26 - 1) + (char)('A' + c % 26);
		internal static int ColumnIndex(string letters) => letters.Aggregate(0, (n, ch) => n * 26 + char.ToUpperInvariant(ch) - 'A' + 1) - 1;
	}

	public class Cell
	{
		public object Value { get; set; }
	}
}
