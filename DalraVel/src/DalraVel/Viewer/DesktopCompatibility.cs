using System;
using System.Collections.Generic;

namespace DalraVel.Viewer;

/// <summary>
/// Stands in for Math.Clamp and string.Split(string, options), which .NET Framework 4.8 lacks.
/// </summary>
internal static class DesktopCompatibility
{
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

    /// <summary>
    /// Splits on the whole separator text; an empty separator gives the value as its only part.
    /// </summary>
    public static string[] Split(string value, string separator, StringSplitOptions options) =>
        value.Split(new[] { separator }, options);
}
