namespace DalraVel.Core;

/// <summary>
/// Reads photo codes from file names.
/// </summary>
/// <remarks>
/// Kept for compatibility with existing call sites - the implementation is delegated to
/// <see cref="NamingRule.Default"/>, so the built-in rule and the configurable one stay in
/// step. New code that does not need the historical names should go through a
/// <see cref="NamingRule"/> directly.
/// </remarks>
public static class PhotoNameParser
{
    /// <summary>
    /// Parses a photo file using the built-in default rule.
    /// </summary>
    /// <param name="fullPath">The full path of the photo file.</param>
    /// <returns>A photo record.</returns>
    public static PhotoRecord FromFile(string fullPath)
    {
        // Goes through the overload so both entry points share the same null check and parse.
        return FromFile(fullPath, NamingRule.Default);
    }

    /// <summary>
    /// Parses a photo file using the supplied naming rule.
    /// </summary>
    /// <param name="fullPath">The full path of the photo file.</param>
    /// <param name="rule">The naming rule to classify the file with.</param>
    /// <returns>A photo record.</returns>
    public static PhotoRecord FromFile(string fullPath, NamingRule rule)
    {
        // A null rule throws here instead of silently falling back to the default rule.
        ArgumentNullException.ThrowIfNull(rule);
        return rule.Parse(fullPath);
    }

    /// <summary>
    /// Classifies a file name as a front, back or other photo.
    /// </summary>
    /// <param name="fileName">The file name to classify.</param>
    /// <returns>The photo kind.</returns>
    public static PhotoKind Classify(string fileName)
    {
        // Classification always uses the default rule, whatever rule a caller parses with.
        return NamingRule.Default.ClassifyKind(fileName);
    }
}
