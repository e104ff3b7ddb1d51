using System.Diagnostics;
using System.Threading;
using DalraVel.ExcelAddIn;
using DalraVel.ExcelHost;
using Xl = Microsoft.Office.Interop.Excel;

namespace DalraVel.Tests;

/// <summary>
/// The add-in, started once for the run in the stand-in Excel (VSTO's Globals hold one add-in per
/// process). Windows Forms needs an X display under Mono: without one the run starts its own Xvfb.
/// </summary>
internal static class AddInHost
{
    private static readonly Lazy<StandInExcel> excel = new(Start);

    internal static StandInExcel Excel => excel.Value;

    private static StandInExcel Start()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            // Xvfb goes when this process goes: the shell that starts it waits for this process.
            var xvfb = Process.Start(new ProcessStartInfo("sh", "-c \"Xvfb -displayfd 1 -nolisten tcp & x=$!; while kill -0 "
                + Process.GetCurrentProcess().Id + " 2>/dev/null; do sleep 1; done; kill $x\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            })!;
            Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
        }
        var started = new StandInExcel();
        started.StartAddIn();
        return started;
    }

    /// <summary>Saves settings.ini from the defaults with the changes given.</summary>
    internal static void Settings(Action<AddInSettings> change)
    {
        File.Delete(AddInSettings.SettingsPath);
        AddInSettings.InvalidateCache();
        var settings = AddInSettings.Load();
        change(settings);
        settings.Save();
    }

    /// <summary>A new active sheet holding the rows, tab-separated cells, from A1.</summary>
    internal static Xl.Worksheet NewSheet(params string[] rows) => Excel.Invoke(() =>
    {
        var sheet = (Xl.Worksheet)Excel.Application.ActiveWorkbook.Worksheets.Add();
        for (var row = 0; row < rows.Length; row++)
        {
            var cells = rows[row].Split('\t');
            for (var column = 0; column < cells.Length; column++) sheet.Cells[row + 1, column + 1] = cells[column];
        }
        return sheet;
    });

    /// <summary>What the add-in told the person while the action ran.</summary>
    internal static string[] MessagesDuring(Action action)
    {
        var before = Excel.Messages.Length;
        action();
        Excel.Invoke(() => { });
        return Excel.Messages.Skip(before).ToArray();
    }

    internal static void Until(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddMinutes(1);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            Thread.Sleep(100);
        }
    }
}
