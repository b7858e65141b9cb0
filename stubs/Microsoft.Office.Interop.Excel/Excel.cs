// STAND-IN for Microsoft Excel's COM interop (Microsoft.Office.Interop.Excel), so that
// LAB EXCEL FILLER builds where Excel is not installed. It is not Excel: it holds only the
// types and members that MainWindow.xaml.cs calls, keeps what is set on them in memory, reads
// and writes no files (Open gives a workbook without sheets, Close saves nothing) and does no
// layout (AutoFit changes nothing). On Windows the project uses Excel's own type library.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlPageOrientation { xlPortrait, xlLandscape }

    public enum XlVAlign { xlVAlignTop, xlVAlignCenter, xlVAlignBottom }

    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit() { }
    }

    public class Workbooks
    {
        public Workbook Open(string Filename) { return new Workbook(); }
    }

    public class Workbook
    {
        public Sheets Worksheets { get; } = new Sheets();

        public void Close(object SaveChanges = null) { }
    }

    public class Sheets : IEnumerable
    {
        readonly List<Worksheet> sheets = new List<Worksheet>();

        // by number from 1, or by sheet name
        public Worksheet this[object index]
        {
            get { return index is string name ? sheets.Find(s => s.Name == name) : sheets[(int)index - 1]; }
        }

        public IEnumerator GetEnumerator() { return sheets.GetEnumerator(); }
    }

    public class PageSetup
    {
        public XlPageOrientation Orientation { get; set; }
        public string PrintArea { get; set; }
        public string PrintTitleRows { get; set; }
        public string PrintTitleColumns { get; set; }
    }

    public class Font
    {
        public object Size { get; set; }
    }

    public class Worksheet
    {
        internal readonly Dictionary<(int, int), object> values = new Dictionary<(int, int), object>();
        internal readonly Dictionary<int, double> column_widths = new Dictionary<int, double>();
        internal readonly Dictionary<int, double> row_heights = new Dictionary<int, double>();

        public string Name { get; set; }
        public PageSetup PageSetup { get; } = new PageSetup();

        public Range Cells { get { return new Range(this, 1, 1, int.MaxValue, int.MaxValue); } }
        public Range Range { get { return Cells; } }

        // from the first to the last cell that holds a value, A1 on an empty sheet
        public Range UsedRange
        {
            get
            {
                if (values.Count == 0) return new Range(this, 1, 1, 1, 1);
                int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
                foreach ((int r, int c) in values.Keys)
                {
                    r1 = System.Math.Min(r1, r); c1 = System.Math.Min(c1, c);
                    r2 = System.Math.Max(r2, r); c2 = System.Math.Max(c2, c);
                }
                return new Range(this, r1, c1, r2, c2);
            }
        }
    }

    public class Range
    {
        internal enum counted { cells, rows, columns }

        readonly Worksheet sheet;
        readonly int row1, column1, row2, column2;
        readonly counted by;

        internal Range(Worksheet sheet, int row1, int column1, int row2, int column2, counted by = counted.cells)
        {
            this.sheet = sheet;
            this.row1 = row1; this.column1 = column1; this.row2 = row2; this.column2 = column2;
            this.by = by;
        }

        // Cells[row, column]: one cell, counted from this range's first; Range[cell, cell]: the
        // range from the first cell to the second
        public Range this[object first, object second]
        {
            get
            {
                if (first is Range a && second is Range b)
                    return new Range(sheet, a.row1, a.column1, b.row2, b.column2);
                int row = row1 + (int)first - 1, column = column1 + (int)second - 1;
                return new Range(sheet, row, column, row, column);
            }
        }

        // the value of the range's first cell
        public object Value
        {
            get { return sheet.values.TryGetValue((row1, column1), out object value) ? value : null; }
            set { if (value == null) sheet.values.Remove((row1, column1)); else sheet.values[(row1, column1)] = value; }
        }

        public Range Columns { get { return new Range(sheet, row1, column1, row2, column2, counted.columns); } }
        public Range Rows { get { return new Range(sheet, row1, column1, row2, column2, counted.rows); } }
        public Range EntireColumn { get { return new Range(sheet, 1, column1, int.MaxValue, column2); } }

        public int Count
        {
            get
            {
                int rows = row2 - row1 + 1, columns = column2 - column1 + 1;
                return by == counted.rows ? rows : by == counted.columns ? columns : rows * columns;
            }
        }

        public double ColumnWidth
        {
            get { return sheet.column_widths.TryGetValue(column1, out double width) ? width : 0; }
            set { for (int c = column1; c <= column2; c++) sheet.column_widths[c] = value; }
        }

        public double RowHeight
        {
            get { return sheet.row_heights.TryGetValue(row1, out double height) ? height : 0; }
            set { for (int r = row1; r <= row2; r++) sheet.row_heights[r] = value; }
        }

        public object WrapText { get; set; }
        public object VerticalAlignment { get; set; }
        public object HorizontalAlignment { get; set; }
        public Font Font { get; } = new Font();

        public void AutoFit() { }
    }
}
