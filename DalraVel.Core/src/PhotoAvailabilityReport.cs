/*
 * Parses tab-separated report lines into a grid of cells and counts how many rows are missing
 * photos or report errors. Parse checks the header, then checks each data row for field count, a
 * non-negative photo count and a status that agrees with that count, and rejects the whole report
 * on the first bad row. The private constructor means instances come only from Parse.
 */
using System.Globalization;
using System.IO;

namespace DalraVel.Core;

/// <summary>Parsed result of a tab-separated photo availability report.</summary>
public sealed class PhotoAvailabilityReport
{
    public object[,] Cells  { get; }
    public int Total    { get; }
    public int Missing  { get; }
    public int Errors   { get; }

    private PhotoAvailabilityReport(object[,] cells, int total, int missing, int errors)
    {
        Cells = cells; Total = total; Missing = missing; Errors = errors;
    }

    /// <summary>Parses tab-separated output. Expects SKU, Status and Photos columns.</summary>
    public static PhotoAvailabilityReport Parse(string[] lines)
    {
        if (lines.Length == 0) throw new InvalidDataException("The photo report is empty.");
        var header = lines[0].Split('\t');
        if (header.Length < 4 || header[0] != "SKU" || header[1] != "Status" || header[2] != "Photos")
            throw new InvalidDataException("The photo report has an unexpected format.");

        var cells = new object[lines.Length, header.Length];
        for (var column = 0; column < header.Length; column++) cells[0, column] = header[column];
        var missing = 0; var errors = 0;
        for (var row = 1; row < lines.Length; row++)
        {
            var values = lines[row].Split('\t');
            // Each row needs exactly as many fields as the header, and NumberStyles.None rejects
            // signs, spaces and separators, so "-1" or " 3" throws.
            if (values.Length != header.Length || !int.TryParse(values[2], NumberStyles.None, CultureInfo.InvariantCulture, out var photos))
                throw new InvalidDataException("The photo report contains an invalid row.");
            var status = values[1];
            switch (status)
            {
                // Status and count must agree: "Missing photos" needs 0 and "OK" needs at least 1,
                // so "OK" with 0 throws, while "Error" takes any count.
                case "Missing photos" when photos == 0: missing++; break;
                case "Error": errors++; break;
                case "OK" when photos > 0: break;
                default: throw new InvalidDataException("The photo report contains an invalid status or count.");
            }
            // Column 2 is stored as a boxed int and every other column as a string.
            for (var column = 0; column < header.Length; column++) cells[row, column] = column == 2 ? photos : values[column];
        }
        return new PhotoAvailabilityReport(cells, lines.Length - 1, missing, errors);
    }
}
