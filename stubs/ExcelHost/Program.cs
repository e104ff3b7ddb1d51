// The host example: plays Excel's part for the add-in and no more. It builds the stand-in Excel
// with a sheet read from a tab-separated file, starts the add-in as VSTO would, runs the commands
// given (select cells, press ribbon buttons and the cell context-menu item by id), waiting after
// each while the ribbon shows work in progress, and prints the workbook afterwards.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace DalraVel.ExcelHost
{
    internal static class Program
    {
        private const string Usage =
            "usage: ExcelHost.exe <sheet.tsv> [--select <cells>] [--press <ribbon button id>] [--context <context-menu item tag>] ...";

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0 || args.Length % 2 == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            string[] rows = File.ReadAllLines(args[0]);
            using (var excel = new StandInExcel(application => Fill((Worksheet)application.ActiveSheet, rows)))
            {
                excel.Noticed += text => Console.WriteLine("[" + text + "]");
                excel.StartAddIn();
                for (int i = 1; i < args.Length; i += 2)
                {
                    Console.WriteLine("> " + args[i] + " " + args[i + 1]);
                    switch (args[i])
                    {
                        case "--select": excel.Select(args[i + 1]); break;
                        case "--press": excel.Press(args[i + 1]); break;
                        case "--context": excel.ClickContextItem(args[i + 1]); break;
                        default: Console.Error.WriteLine(Usage); return 2;
                    }
                    excel.WaitWhileBusy(TimeSpan.FromMinutes(5));
                    foreach (string id in excel.StatusLabels.Where(id => excel.Label(id).Length > 0))
                        Console.WriteLine("  ribbon " + id + ": " + excel.Label(id));
                }
                excel.Invoke(() => Print(excel.Application.ActiveWorkbook));
            }
            return 0;
        }

        /// <summary>Each line a row, each tab a column; numbers are stored as numbers, as Excel reads them.</summary>
        private static void Fill(Worksheet sheet, string[] rows)
        {
            for (int row = 0; row < rows.Length; row++)
            {
                string[] cells = rows[row].Split('\t');
                for (int column = 0; column < cells.Length; column++)
                {
                    double number;
                    sheet.Cells[row + 1, column + 1] = double.TryParse(cells[column], NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                        ? (object)number : cells[column];
                }
            }
        }

        private static void Print(Workbook workbook)
        {
            foreach (Worksheet sheet in workbook.Worksheets)
            {
                Console.WriteLine("== " + sheet.Name + (sheet == workbook.ActiveSheet ? " (active)" : string.Empty));
                Range used = sheet.UsedRange;
                for (int row = used.Row; row < used.Row + used.Rows.Count; row++)
                {
                    var values = Enumerable.Range(used.Column, used.Columns.Count)
                        .Select(column => Convert.ToString(((Range)sheet.Cells[row, column]).Value2, CultureInfo.InvariantCulture));
                    Console.WriteLine(row + "\t" + string.Join("\t", values));
                }
                foreach (Shape shape in sheet.Shapes)
                {
                    Range cell = shape.TopLeftCell;
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "{0} in row {1} column {2}: {3:0.#} x {4:0.#} pt at left {5:0.#}, top {6:0.#}; cell {7:0.#} x {8:0.#} pt",
                        shape.Name, cell.Row, cell.Column, shape.Width, shape.Height, shape.Left, shape.Top, cell.Width, cell.Height));
                }
            }
        }
    }
}
