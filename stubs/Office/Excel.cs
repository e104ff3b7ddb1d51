// Stand-in for Excel's primary interop assembly (Microsoft.Office.Interop.Excel), with only the
// members the add-in calls: an in-memory workbook whose cells hold values, Excel's row and column
// counts, merged cells, protection flags, cell positions and sizes that follow row heights and
// column widths, and pictures added from image files at their own size. Excel raises a
// COMException (0x800A03EC) where this one does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Keeps a workbook's state in plain collections: each sheet holds its cell values under one
    /// long key per cell, its custom row heights and column widths, its merged areas and its
    /// shapes, while a Range is only four bounds and a kind over a sheet, so reading, writing,
    /// merging and measuring all go back to that sheet's collections.
    /// </summary>
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);

    public enum XlPlacement
    {
        xlMoveAndSize = 1,
        xlMove = 2,
        xlFreeFloating = 3
    }

    public class Application
    {
        /// <param name="hwnd">The handle of the window that plays Excel's main window.</param>
        public Application(int hwnd)
        {
            Hwnd = hwnd;
            Workbooks = new Workbooks(this);
            CommandBars = new CommandBars();
        }

        public int Hwnd { get; private set; }
        public Workbooks Workbooks { get; private set; }
        public CommandBars CommandBars { get; private set; }
        public Workbook ActiveWorkbook { get; internal set; }
        public object ActiveSheet => ActiveWorkbook?.ActiveSheet;
        public Range ActiveCell => (ActiveSheet as Worksheet)?.activeCell;
        public object Selection => (ActiveSheet as Worksheet)?.selection;

        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;

        internal void RaiseSelectionChange(Worksheet sheet, Range target) => SheetSelectionChange?.Invoke(sheet, target);

        /// <summary>The cells both ranges hold, or null when they do not meet.</summary>
        public Range Intersect(Range Arg1, Range Arg2)
        {
            if (Arg1.Worksheet != Arg2.Worksheet) throw Worksheet.Refused();
            int r1 = Math.Max(Arg1.r1, Arg2.r1), c1 = Math.Max(Arg1.c1, Arg2.c1);
            int r2 = Math.Min(Arg1.r2, Arg2.r2), c2 = Math.Min(Arg1.c2, Arg2.c2);
            return r1 > r2 || c1 > c2 ? null : new Range(Arg1.Worksheet, r1, c1, r2, c2);
        }
    }

    public class Workbooks
    {
        private readonly Application application;
        private readonly List<Workbook> items = new List<Workbook>();

        internal Workbooks(Application application) => this.application = application;

        public int Count => items.Count;

        /// <summary>A new workbook with one sheet; it becomes the active one.</summary>
        public Workbook Add(object Template = null)
        {
            var workbook = new Workbook(application, "Book" + (items.Count + 1));
            items.Add(workbook);
            application.ActiveWorkbook = workbook;
            return workbook;
        }
    }

    public class Workbook
    {
        internal Workbook(Application application, string name)
        {
            Application = application;
            Name = name;
            Worksheets = new Sheets(this);
            Worksheets.Add();
        }

        public Application Application { get; private set; }
        public string Name { get; private set; }
        public Sheets Worksheets { get; private set; }
        public object ActiveSheet { get; internal set; }
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook workbook;
        internal readonly List<Worksheet> items = new List<Worksheet>();

        internal Sheets(Workbook workbook) => this.workbook = workbook;

        public int Count => items.Count;

        /// <summary>By 1-based position or by name.</summary>
        public object this[object Index] => Index is string name
            ? items.First(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
            : items[Convert.ToInt32(Index) - 1];

        /// <summary>A new sheet, before the active sheet unless Before or After says otherwise; it becomes active.</summary>
        public object Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            int number = 1;
            while (items.Any(s => s.Name == "Sheet" + number)) number++;
            var sheet = new Worksheet(workbook, "Sheet" + number);
            int position = After is Worksheet after ? items.IndexOf(after) + 1
                : Before is Worksheet before ? items.IndexOf(before)
                : workbook.ActiveSheet is Worksheet active ? items.IndexOf(active) : 0;
            items.Insert(position, sheet);
            sheet.Activate();
            return sheet;
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class Worksheet
    {
        internal const int MaxRows = 1048576;
        internal const int MaxColumns = 16384;
        internal const double StandardHeight = 15;
        internal const double StandardColumnWidth = 8.43;

        internal readonly Dictionary<long, object> values = new Dictionary<long, object>();
        internal readonly Dictionary<int, double> rowHeights = new Dictionary<int, double>();
        internal readonly Dictionary<int, double> columnWidths = new Dictionary<int, double>();
        internal readonly List<int[]> mergedAreas = new List<int[]>();
        internal Range activeCell;
        internal Range selection;

        internal Worksheet(Workbook workbook, string name)
        {
            Parent = workbook;
            Name = name;
            Shapes = new Shapes(this);
            activeCell = selection = new Range(this, 1, 1, 1, 1);
        }

        public string Name { get; set; }
        public Workbook Parent { get; private set; }
        public Application Application => Parent.Application;
        public Shapes Shapes { get; private set; }
        public bool ProtectContents { get; private set; }
        public bool ProtectDrawingObjects { get; private set; }

        public Range Cells => new Range(this, 1, 1, MaxRows, MaxColumns);
        public Range Rows => new Range(this, 1, 1, MaxRows, MaxColumns, Range.RowsKind);
        public Range Columns => new Range(this, 1, 1, MaxRows, MaxColumns, Range.ColumnsKind);

        /// <summary>From A1 to the last row and column holding a value.</summary>
        public Range UsedRange
        {
            get
            {
                // Only cells holding a value widen this range here, where Excel also counts cells
                // that are only formatted.
                if (values.Count == 0) return new Range(this, 1, 1, 1, 1);
                int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
                foreach (long key in values.Keys)
                {
                    int row = (int)(key / MaxColumns) + 1, column = (int)(key % MaxColumns) + 1;
                    r1 = Math.Min(r1, row); c1 = Math.Min(c1, column); r2 = Math.Max(r2, row); c2 = Math.Max(c2, column);
                }
                return new Range(this, r1, c1, r2, c2);
            }
        }

        /// <summary>An address ("B2", "A1:C3") or the block spanning two ranges.</summary>
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            Range first = Cell1 as Range ?? Parse((string)Cell1);
            if (Cell2 == null) return first;
            Range second = Cell2 as Range ?? Parse((string)Cell2);
            return new Range(this, Math.Min(first.r1, second.r1), Math.Min(first.c1, second.c1),
                Math.Max(first.r2, second.r2), Math.Max(first.c2, second.c2));
        }

        public void Activate()
        {
            Parent.ActiveSheet = this;
            Application.ActiveWorkbook = Parent;
        }

        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null)
        {
            ProtectDrawingObjects = DrawingObjects as bool? ?? true;
            ProtectContents = Contents as bool? ?? true;
        }

        public void Unprotect(object Password = null)
        {
            // The password is ignored here and in Protect, so unprotecting always succeeds, while
            // Excel's Unprotect fails when a sheet protected with a password is given a wrong one.
            ProtectDrawingObjects = ProtectContents = false;
        }

        internal static COMException Refused() => new COMException("Exception from HRESULT: 0x800A03EC", unchecked((int)0x800A03EC));

        private Range Parse(string address)
        {
            string[] ends = address.Replace("$", string.Empty).Split(':');
            int[] first = ParseCell(ends[0]), last = ParseCell(ends[ends.Length - 1]);
            return new Range(this, first[0], first[1], last[0], last[1]);
        }

        private static int[] ParseCell(string cell)
        {
            int column = 0, i = 0;
            for (; i < cell.Length && char.IsLetter(cell[i]); i++) column = column * 26 + char.ToUpperInvariant(cell[i]) - 'A' + 1;
            int row;
            if (column == 0 || !int.TryParse(cell.Substring(i), out row)) throw Refused();
            return new[] { row, column };
        }

        /// <summary>
        /// Turns a width in characters into points with fixed pixel figures for one standard font
        /// at 96 pixels an inch, where Excel takes them from the workbook's standard font and the
        /// screen: 8.43 gives Truncate(8.43 × 7 + 5) = 64 pixels, × 0.75 = 48 points.
        /// </summary>
        internal static double ColumnPoints(double width) =>
            width <= 0 ? 0 : width < 1 ? Math.Truncate(width * 12) * 0.75 : Math.Truncate(width * 7 + 5) * 0.75;

        internal double RowHeight(int row) => rowHeights.TryGetValue(row, out var height) ? height : StandardHeight;

        internal double ColumnWidth(int column) => columnWidths.TryGetValue(column, out var width) ? width : StandardColumnWidth;

        /// <summary>Points from the top edge of the sheet to the top of the row.</summary>
        internal double TopOf(int row) =>
            (row - 1) * StandardHeight + rowHeights.Where(p => p.Key < row).Sum(p => p.Value - StandardHeight);

        internal double LeftOf(int column) =>
            (column - 1) * ColumnPoints(StandardColumnWidth)
            + columnWidths.Where(p => p.Key < column).Sum(p => ColumnPoints(p.Value) - ColumnPoints(StandardColumnWidth));

        internal int RowAt(double top)
        {
            int row = 1;
            for (double edge = RowHeight(1); edge <= top && row < MaxRows; edge += RowHeight(row)) row++;
            return row;
        }

        internal int ColumnAt(double left)
        {
            int column = 1;
            for (double edge = ColumnPoints(ColumnWidth(1)); edge <= left && column < MaxColumns; edge += ColumnPoints(ColumnWidth(column))) column++;
            return column;
        }
    }

    public class Range : IEnumerable
    {
        internal const int CellsKind = 0;
        internal const int RowsKind = 1;
        internal const int ColumnsKind = 2;

        internal readonly int r1, c1, r2, c2, kind;
        private readonly Worksheet sheet;

        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2, int kind = CellsKind)
        {
            if (r1 < 1 || c1 < 1 || r2 > Worksheet.MaxRows || c2 > Worksheet.MaxColumns) throw Worksheet.Refused();
            this.sheet = sheet;
            this.r1 = r1; this.c1 = c1; this.r2 = r2; this.c2 = c2; this.kind = kind;
        }

        public Worksheet Worksheet => sheet;
        public Application Application => sheet.Application;
        public int Row => r1;
        public int Column => c1;
        public Range Cells => new Range(sheet, r1, c1, r2, c2);
        public Range Rows => new Range(sheet, r1, c1, r2, c2, RowsKind);
        public Range Columns => new Range(sheet, r1, c1, r2, c2, ColumnsKind);

        /// <summary>Cells, or rows for a Rows range and columns for a Columns range, as in Excel.</summary>
        public int Count => kind == RowsKind ? r2 - r1 + 1
            : kind == ColumnsKind ? c2 - c1 + 1
            : unchecked((r2 - r1 + 1) * (c2 - c1 + 1));

        /// <summary>The cell at a 1-based row and column counted from this range's top-left cell.</summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int row = r1 + Convert.ToInt32(RowIndex) - 1, column = c1 + Convert.ToInt32(ColumnIndex) - 1;
                return new Range(sheet, row, column, row, column);
            }
            set { ((Range)this[RowIndex, ColumnIndex]).Value2 = value; }
        }

        /// <summary>One cell's value, or a 1-based array for several cells; setting an array fills the cells from it.</summary>
        public object Value2
        {
            get
            {
                if (r1 == r2 && c1 == c2) return sheet.values.TryGetValue(Key(r1, c1), out var value) ? value : null;
                var array = Array.CreateInstance(typeof(object), new[] { r2 - r1 + 1, c2 - c1 + 1 }, new[] { 1, 1 });
                for (int row = r1; row <= r2; row++)
                    for (int column = c1; column <= c2; column++)
                        array.SetValue(sheet.values.TryGetValue(Key(row, column), out var value) ? value : null, row - r1 + 1, column - c1 + 1);
                return array;
            }
            set
            {
                if (sheet.ProtectContents) throw Worksheet.Refused();
                var array = value as Array;
                for (int row = r1; row <= r2; row++)
                    for (int column = c1; column <= c2; column++)
                    {
                        object item = value;
                        if (array != null)
                        {
                            int i = array.GetLowerBound(0) + row - r1, j = array.GetLowerBound(1) + column - c1;
                            // Cells beyond the array's bounds keep their old value here, where
                            // Excel fills them with #N/A.
                            if (i > array.GetUpperBound(0) || j > array.GetUpperBound(1)) continue;
                            item = array.GetValue(i, j);
                        }
                        if (item == null || item as string == string.Empty) sheet.values.Remove(Key(row, column));
                        else sheet.values[Key(row, column)] = item;
                    }
            }
        }

        /// <summary>True when every cell is in a merged area, false when none is, null when mixed.</summary>
        public object MergeCells
        {
            get
            {
                long merged = sheet.mergedAreas.Sum(a => (long)Overlap(a[0], a[2], r1, r2) * Overlap(a[1], a[3], c1, c2));
                return merged == 0 ? false : merged == (long)(r2 - r1 + 1) * (c2 - c1 + 1) ? (object)true : null;
            }
        }

        /// <summary>Merges the range into one area; only the top-left value stays.</summary>
        public void Merge()
        {
            if (sheet.ProtectContents) throw Worksheet.Refused();
            sheet.mergedAreas.RemoveAll(a => Overlap(a[0], a[2], r1, r2) > 0 && Overlap(a[1], a[3], c1, c2) > 0);
            sheet.mergedAreas.Add(new[] { r1, c1, r2, c2 });
            foreach (long key in sheet.values.Keys.ToList())
            {
                int row = (int)(key / Worksheet.MaxColumns) + 1, column = (int)(key % Worksheet.MaxColumns) + 1;
                if (row >= r1 && row <= r2 && column >= c1 && column <= c2 && (row != r1 || column != c1)) sheet.values.Remove(key);
            }
        }

        public object Left => sheet.LeftOf(c1);
        public object Top => sheet.TopOf(r1);
        public object Width => sheet.LeftOf(c2 + 1) - sheet.LeftOf(c1);
        public object Height => sheet.TopOf(r2 + 1) - sheet.TopOf(r1);

        /// <summary>The rows' height in points, or null when they differ.</summary>
        public object RowHeight
        {
            get => Uniform(sheet.rowHeights, r1, r2, Worksheet.StandardHeight);
            set
            {
                if (sheet.ProtectContents) throw Worksheet.Refused();
                double height = Convert.ToDouble(value);
                if (height < 0 || height > 409.5) throw Worksheet.Refused();
                for (int row = r1; row <= r2; row++) sheet.rowHeights[row] = height;
            }
        }

        /// <summary>The columns' width in characters of the standard font, or null when they differ.</summary>
        public object ColumnWidth
        {
            get => Uniform(sheet.columnWidths, c1, c2, Worksheet.StandardColumnWidth);
            set
            {
                if (sheet.ProtectContents) throw Worksheet.Refused();
                double width = Convert.ToDouble(value);
                if (width < 0 || width > 255) throw Worksheet.Refused();
                for (int column = c1; column <= c2; column++) sheet.columnWidths[column] = width;
            }
        }

        /// <summary>Selects the range; its top-left cell becomes the active cell and Excel raises SheetSelectionChange.</summary>
        public object Select()
        {
            // Nothing here checks that this sheet is the active one, while Excel's Select fails on
            // a sheet that is not active.
            sheet.selection = this;
            sheet.activeCell = new Range(sheet, r1, c1, r1, c1);
            sheet.Application.RaiseSelectionChange(sheet, this);
            return true;
        }

        /// <summary>The cells row by row, as Excel enumerates them.</summary>
        public IEnumerator GetEnumerator()
        {
            for (int row = r1; row <= r2; row++)
                for (int column = c1; column <= c2; column++)
                    yield return new Range(sheet, row, column, row, column);
        }

        private static long Key(int row, int column) => (long)(row - 1) * Worksheet.MaxColumns + column - 1;

        private static int Overlap(int from1, int to1, int from2, int to2) => Math.Max(0, Math.Min(to1, to2) - Math.Max(from1, from2) + 1);

        private static object Uniform(Dictionary<int, double> custom, int from, int to, double standard)
        {
            var inside = custom.Where(p => p.Key >= from && p.Key <= to).ToList();
            var sizes = inside.Select(p => p.Value);
            if (inside.Count < to - from + 1) sizes = sizes.Concat(new[] { standard });
            var distinct = sizes.Distinct().ToList();
            return distinct.Count == 1 ? (object)distinct[0] : null;
        }
    }

    public class Shapes : IEnumerable
    {
        private readonly Worksheet sheet;
        internal readonly List<Shape> items = new List<Shape>();
        private int added;

        internal Shapes(Worksheet sheet) => this.sheet = sheet;

        public int Count => items.Count;

        /// <summary>
        /// Embeds a picture from an image file; a width or height of -1 takes the image's own size
        /// (its pixels at its resolution, in points).
        /// </summary>
        public Shape AddPicture(string Filename, MsoTriState LinkToFile, MsoTriState SaveWithDocument, float Left, float Top, float Width, float Height)
        {
            if (sheet.ProtectDrawingObjects) throw Worksheet.Refused();
            float ownWidth, ownHeight;
            // LinkToFile and SaveWithDocument are ignored, so the image is always read and
            // embedded, while Excel refuses the call when both are msoFalse.
            using (var stream = new MemoryStream(File.ReadAllBytes(Filename)))
            using (var image = Image.FromStream(stream))
            {
                // A file that gives no resolution is read at the screen's 96 pixels an inch.
                ownWidth = image.Width * 72f / (image.HorizontalResolution > 0 ? image.HorizontalResolution : 96);
                ownHeight = image.Height * 72f / (image.VerticalResolution > 0 ? image.VerticalResolution : 96);
            }
            var shape = new Shape(sheet, "Picture " + ++added, Left, Top, Width < 0 ? ownWidth : Width, Height < 0 ? ownHeight : Height);
            items.Add(shape);
            return shape;
        }

        public IEnumerator GetEnumerator() => items.ToList().GetEnumerator();
    }

    public class Shape
    {
        private readonly Worksheet sheet;
        private float width, height;

        internal Shape(Worksheet sheet, string name, float left, float top, float width, float height)
        {
            this.sheet = sheet;
            Name = name;
            Left = left;
            Top = top;
            this.width = width;
            this.height = height;
            LockAspectRatio = MsoTriState.msoTrue;
            Placement = XlPlacement.xlMoveAndSize;
        }

        public string Name { get; set; }
        public float Left { get; set; }
        public float Top { get; set; }
        public XlPlacement Placement { get; set; }

        /// <summary>While locked, setting one side scales the other with it.</summary>
        public MsoTriState LockAspectRatio { get; set; }

        public float Width
        {
            get => width;
            set
            {
                if (LockAspectRatio != MsoTriState.msoFalse && width > 0) height *= value / width;
                width = value;
            }
        }

        public float Height
        {
            get => height;
            set
            {
                if (LockAspectRatio != MsoTriState.msoFalse && height > 0) width *= value / height;
                height = value;
            }
        }

        public Range TopLeftCell
        {
            get
            {
                int row = sheet.RowAt(Top), column = sheet.ColumnAt(Left);
                return new Range(sheet, row, column, row, column);
            }
        }

        public void Delete()
        {
            sheet.Shapes.items.Remove(this);
        }
    }
}
