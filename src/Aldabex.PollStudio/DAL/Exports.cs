/*
 * Writes survey data and crosstab tables to Excel, CSV and SPSS files and returns the generated
 * file name. WriteWorkbook is the shared Excel writer: the plain export calls it directly, and
 * SpssDAL's labeled export passes it a callback that swaps values for their labels. The CSV
 * exports share WriteCsv and its quoting. SpssDAL reads the survey's variable labels, keeping the
 * first entry per name, and uses them for SPSS metadata, labeled cells and the detail of a single
 * response.
 */
using Aldabex.PollStudio.Common;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using Aspose.Cells;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Aldabex.PollStudio.DAL
{
	// exports write into Temp/ under the web root and return the file's name for download-excel / download-file
	public partial class DataDAL
	{
		// a column per field, a row per response; label, when given, turns a field's value into its text
		public static string WriteWorkbook(string fileName, List<BsonDocument> list, System.Func<string, BsonValue, object> label = null)
		{
			// The columns are the union of field names over all documents, in first-seen order. A
			// field missing from one response leaves its cell empty, and an empty list writes no
			// columns.
			var fields = list.SelectMany(x => x.Names).Where(x => x != "_id").Distinct().ToList();
			using (var wb = new Workbook())
			{
				var cells = wb.Worksheets[0].Cells;
				for (int c = 0; c < fields.Count; c++)
				{
					cells[0, c].Value = fields[c];
					for (int r = 0; r < list.Count; r++)
					{
						// A missing field comes back as BsonNull, which is written as an empty
						// cell when no label function is given.
						var value = list[r].GetValue(fields[c], BsonNull.Value);
						// MapToDotNetValue turns BSON numbers, dates and strings into .NET values,
						// so the cells keep their types.
						cells[r + 1, c].Value = label != null ? label(fields[c], value) : value.IsBsonNull ? null : BsonTypeMapper.MapToDotNetValue(value);
					}
				}
				wb.Save(ExcelUtil.TempPath(fileName));
			}
			return fileName;
		}

		public string ExportToExcel(List<BsonDocument> list, string type) => WriteWorkbook(ExcelUtil.TempFile("Data_" + surveyCode, type, ".xlsx"), list);

		public string ExportToValueLabelExcel(List<BsonDocument> list, string type) => new SpssDAL(surveyCode).DownloadLabeledExcel(list, type, true);

		private static string Csv(object value)
		{
			// Invariant culture writes decimals with a dot, for example 1.5, so the number does
			// not clash with the comma separator.
			var text = System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
			// A field is quoted only when it holds a comma, a quote or a line break, and inner
			// quotes are doubled: a"b becomes "a""b".
			return text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
		}

		private string WriteCsv(string prefix, IEnumerable<IEnumerable<object>> lines)
		{
			var fileName = ExcelUtil.TempFile(prefix + "_" + surveyCode, null, ".csv");
			// UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet programs detect
			// that the file is UTF-8.
			File.WriteAllLines(ExcelUtil.TempPath(fileName), lines.Select(l => string.Join(",", l.Select(Csv))), new UTF8Encoding(true));
			return fileName;
		}

		public string ExportToExcelcsv(List<BsonDocument> list)
		{
			var fields = list.SelectMany(x => x.Names).Where(x => x != "_id").Distinct().ToList();
			// Every value is written as text through GetString, with dates in ISO form; a missing
			// field becomes an empty cell.
			var rows = list.Select(doc => fields.Select(f => (object)doc.GetString(f)));
			return WriteCsv("Data", new[] { fields.Cast<object>() }.Concat(rows));
		}

		// each table: its question, the banners with their bases, then a row per stub
		public string Excelcsv(List<Table> tables)
		{
			var lines = new List<IEnumerable<object>>();
			foreach (var t in tables)
			{
				lines.Add(new object[] { t.QuestText });
				// The first cell is left empty so the banner names line up above the value
				// columns. A banner with no name falls back to its Id.
				lines.Add(new object[] { "" }.Concat(t.Banners.Select(b => b.Name ?? b.Id)));
				lines.Add(new object[] { "Base" }.Concat(t.Banners.Select(b => (object)b.Base)));
				for (int i = 0; i < t.Stubs.Count; i++)
					lines.Add(new object[] { t.Stubs[i] }.Concat(t.Banners.Select(b => i < b.Values.Count ? (object)b.Values[i] : null)).ToList());
				// The empty line separates one table from the next.
				lines.Add(new object[0]);
			}
			return WriteCsv("CrossTab", lines);
		}
	}

	public class SpssDAL : SurveyCollectionDAL<VariableLabel>
	{
		public SpssDAL(string surveyCode) : base(surveyCode) { }

		/// <summary>
		/// Loads every label and keeps the first one for each variable name, so duplicate entries
		/// collapse into one.
		/// </summary>
		private List<VariableLabel> Variables() => collection.Find(x => true).ToList().GroupBy(x => x.Name).Select(x => x.First()).ToList();

		private static string ValueLabel(VariableLabel vl, string value)
		{
			// Matches by the value's text, so a stored number 1 finds the label whose Value is
			// "1".
			var label = vl == null || vl.Values == null ? null : vl.Values.FirstOrDefault(x => x.Value == value);
			return label == null ? null : label.Label;
		}

		// an SPSS system file: a variable per VariableLabel, with its label and value labels
		public string DownloadSpss(List<BsonDocument> list, string type)
		{
			var vars = Variables();
			var savVars = vars.Select(v => new SavVariable()
			{
				Name = v.Name,
				Label = v.Label,
				IsString = list.Any(d => d.Contains(v.Name) && !d[v.Name].IsBsonNull && !d[v.Name].IsNumeric),
				ValueLabels = (v.Values ?? new List<ValueLabel>()).GroupBy(x => x.Value).ToDictionary(x => x.Key, x => x.First().Label)
			}).ToList();
			// Cells follow the order of vars, which is also the order of savVars, so each cell
			// lines up with its variable.
			var rows = list.Select(d => vars.Select(v => (object)d.GetString(v.Name)).ToArray()).ToList();
			var fileName = ExcelUtil.TempFile("Spss_" + surveyCode, type, ".sav");
			SavWriter.Write(ExcelUtil.TempPath(fileName), savVars, rows);
			return fileName;
		}

		// the responses' workbook; with labels, each value with a value label shows that label instead
		public string DownloadLabeledExcel(List<BsonDocument> list, string type, bool labels)
		{
			var vars = Variables().ToDictionary(x => x.Name);
			return DataDAL.WriteWorkbook(ExcelUtil.TempFile("Labeled_" + surveyCode, type, ".xlsx"), list, (name, value) =>
			{
				VariableLabel vl;
				var text = value.Text();
				// The plain text is written when labels are off, when the field has no
				// VariableLabel, or when the value has no matching label.
				return labels && vars.TryGetValue(name, out vl) ? ValueLabel(vl, text) ?? text : text;
			});
		}

		// each variable of that response with its label, value and value label
		public object GetFilteredData(List<BsonDocument> list, string respId)
		{
			// Matches on the text of sys_resp_id, so respId "12" finds a stored number 12. When
			// nothing matches, the result is an empty list.
			var doc = list.FirstOrDefault(x => x.GetString("sys_resp_id") == respId);
			if (doc == null)
				return new List<object>();
			return Variables().Select(v => new { Name = v.Name, Label = v.Label, Value = doc.GetString(v.Name), ValueLabel = ValueLabel(v, doc.GetString(v.Name)) }).ToList();
		}
	}
}
