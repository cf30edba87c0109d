// Stand-in (stubs/) for Aspose.Cells, a paid package not used here: only the members PollStudio calls, reading and writing .xlsx through MiniExcel. The licence check stays in force: SetLicense always refuses, and a saved workbook carries an "Evaluation Warning" sheet as an unlicensed one does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aspose.Cells
{
    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        readonly List<Worksheet> list = new List<Worksheet>();

        public Worksheet this[int index] => list[index];
        public Worksheet this[string name] =>
            list.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
        public int Count => list.Count;

        public int Add(string name)
        {
            if (this[name] != null) throw new ArgumentException("A worksheet named '" + name + "' already exists.");
            list.Add(new Worksheet { Name = name });
            return list.Count - 1;
        }

        public IEnumerator<Worksheet> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Worksheet
    {
        public string Name { get; set; }
        public Cells Cells { get; } = new Cells();
    }

    public class Cells
    {
        readonly Dictionary<(int, int), Cell> map = new Dictionary<(int, int), Cell>();

        public Cell this[int row, int column]
        {
            get
            {
                if (row < 0 || column < 0) throw new ArgumentOutOfRangeException();
                if (!map.TryGetValue((row, column), out var c)) map[(row, column)] = c = new Cell();
                return c;
            }
        }

        public int MaxDataRow => Used().Select(k => k.Item1).DefaultIfEmpty(-1).Max();
        public int MaxDataColumn => Used().Select(k => k.Item2).DefaultIfEmpty(-1).Max();

        IEnumerable<(int, int)> Used() => map.Where(p => p.Value.Value != null).Select(p => p.Key);

        // Rows for MiniExcel: every row keyed by column letter, null for an empty cell.
        internal List<Dictionary<string, object>> Rows()
        {
            int rows = MaxDataRow, cols = MaxDataColumn;
            var list = new List<Dictionary<string, object>>();
            for (int r = 0; r <= rows; r++)
            {
                var d = new Dictionary<string, object>();
                for (int c = 0; c <= cols; c++)
                    d[ColumnName(c)] = map.TryGetValue((r, c), out var cell) ? cell.Value : null;
                list.Add(d);
            }
            return list;
        }

        internal static string ColumnName(int c)
        {
            string s = "";
            for (c++; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }

        internal static int ColumnIndex(string letters)
        {
            int n = 0;
            foreach (char ch in letters) n = n * 26 + char.ToUpperInvariant(ch) - 'A' + 1;
            return n - 1;
        }
    }

    public class Cell
    {
        public object Value { get; set; }
        public void PutValue(object value) { Value = value; }
        public string StringValue => Value?.ToString() ?? "";
    }
}
