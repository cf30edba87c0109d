// Stand-in (stubs/) for Aspose.Cells, a paid package not used here: only the members PollStudio calls, reading and writing .xlsx through MiniExcel. The licence check stays in force: SetLicense always refuses, and a saved workbook carries an "Evaluation Warning" sheet as an unlicensed one does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiniExcelLibs;
using MiniExcelLibs.OpenXml;

namespace Aspose.Cells
{
    public class Workbook : IDisposable
    {
        public WorksheetCollection Worksheets { get; } = new WorksheetCollection();

        public Workbook() { Worksheets.Add("Sheet1"); }
        public Workbook(string path) { using (var s = File.OpenRead(path)) Load(s); }
        public Workbook(Stream stream) { Load(stream); }

        void Load(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            foreach (var name in MiniExcel.GetSheetNames(ms))
            {
                var cells = Worksheets[Worksheets.Add(name)].Cells;
                ms.Position = 0;
                int r = 0;
                foreach (var row in MiniExcel.Query(ms, false, name, ExcelType.XLSX).Cast<IDictionary<string, object>>())
                {
                    foreach (var kv in row)
                        if (kv.Value != null) cells[r, Cells.ColumnIndex(kv.Key)].Value = kv.Value;
                    r++;
                }
            }
        }

        public void Save(string path)
        {
            var sheets = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var ws in Worksheets) sheets.Add(ws.Name, ws.Cells.Rows());
            // No licence can be set, so the saved file carries the evaluation sheet.
            string warn = "Evaluation Warning";
            for (int i = 2; sheets.ContainsKey(warn); i++) warn = "Evaluation Warning (" + i + ")";
            sheets.Add(warn, new[] { new Dictionary<string, object> { ["A"] = "Evaluation Only. Created with Aspose.Cells for .NET. (stand-in: no licence)" } });
            var plain = new OpenXmlConfiguration { AutoFilter = false, FreezeRowCount = 0, TableStyles = TableStyles.None };
            MiniExcel.SaveAs(path, sheets, false, excelType: ExcelType.XLSX, configuration: plain, overwriteFile: true);
        }

        public void Dispose() { }
    }
}
