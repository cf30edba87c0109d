using Aldabex.PollStudio.Models;
using Aspose.Cells;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.IO;

namespace Aldabex.PollStudio.Helpers
{
	// a sheet is a header row of names, then a row a record
	public static class ExcelUtil
	{
		public static List<BsonDocument> ReadRows(Worksheet sheet)
		{
			var rows = new List<BsonDocument>();
			var cells = sheet.Cells;
			int maxRow = cells.MaxDataRow, maxColumn = cells.MaxDataColumn;
			var names = new List<string>();
			for (int c = 0; c <= maxColumn; c++)
				names.Add(Convert.ToString(cells[0, c].Value));
			for (int r = 1; r <= maxRow; r++)
			{
				var row = new BsonDocument();
				for (int c = 0; c <= maxColumn; c++)
					if (!string.IsNullOrEmpty(names[c]) && cells[r, c].Value != null)
						row[names[c]] = ToBson(cells[r, c].Value);
				if (row.ElementCount > 0)
					rows.Add(row);
			}
			return rows;
		}

		public static BsonValue ToBson(object value)
		{
			if (value is double && (double)value % 1 == 0 && Math.Abs((double)value) < int.MaxValue)
				return (int)(double)value;
			return BsonValue.Create(value);
		}

		public static Workbook Open(FileToUpload file) => new Workbook(new MemoryStream(Convert.FromBase64String(file.FileAsBase64)));

		// the first sheet of an uploaded workbook
		public static List<BsonDocument> ReadRows(FileToUpload file)
		{
			using (var wb = Open(file))
				return ReadRows(wb.Worksheets[0]);
		}

		// a new file in Temp/ under the web root; returns its name for download-excel / download-file
		public static string TempFile(string prefix, string type, string extension)
		{
			Directory.CreateDirectory(FileUtil.JoinPaths(FileUtil.BaseDir, "Temp"));
			return prefix + (string.IsNullOrEmpty(type) ? "" : "_" + type) + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + extension;
		}

		public static string TempPath(string fileName) => FileUtil.JoinPaths(FileUtil.BaseDir, "Temp", fileName);
	}
}
