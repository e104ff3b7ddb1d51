using System.Globalization;
using System.IO;

namespace DalraVel.Core;

/// <summary>
/// The diagnostic log, kept as diagnostics.log beside settings.ini in the per-user folder. Writing
/// never throws: a log that cannot be written must not stop the work it describes.
/// </summary>
public static class DiagnosticLog
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SkuGalleryPro", "diagnostics.log");

    public static void Write(LogLevel level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, string.Format(CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
        catch (Exception)
        {
        }
    }

    public static void Error(string message, Exception exception) =>
        Write(LogLevel.Error, message + ": " + exception);
}
