namespace DalraVel.Core;

/// <summary>
/// Converts a print size name into the height Excel measures images in.
/// </summary>
/// <remarks>
/// <para>
/// The printed measurements live in the host application, which has no business telling
/// Excel which numbers mean which size. The core therefore owns only three canonical
/// heights - the small / medium / large values the settings designer maps each print size
/// to - and their conversion into the Points unit Excel measures
/// <c>Shape.Height</c> in.
/// </para>
/// <para>
/// Images are sized by height alone. Photos in a collection are mixed portrait and
/// landscape; the insert keeps an individual image's own aspect ratio from its pixel
/// dimensions, so a common height renders the whole set at a consistent visual weight.
/// </para>
/// </remarks>
public static class PhotoInsertSizes
{
    /// <summary>The height of a small image, in centimetres.</summary>
    public const double SmallCentimetres = 2.23;

    /// <summary>The height of a medium image, in centimetres.</summary>
    public const double MediumCentimetres = 3.37;

    /// <summary>The height of a large image, in centimetres.</summary>
    public const double LargeCentimetres = 5.93;

    /// <summary>The size used when nothing is mapped or the mapping is unreadable.</summary>
    public const PhotoInsertSize Default = PhotoInsertSize.Large;

    /// <summary>
    /// Excel measures image height in Points - 72 per inch, 28.346456692913385 per
    /// centimetre.
    /// </summary>
    public const double PointsPerCentimetre = 28.346456692913385;

    /// <summary>
    /// Converts a size to its height in centimetres.
    /// </summary>
    /// <param name="size">The size to convert.</param>
    /// <returns>The height, in centimetres.</returns>
    public static double ToCentimetres(PhotoInsertSize size)
    {
        // Any value other than Small or Medium, including an undefined enum value, gets the large
        // height.
        switch (size)
        {
            case PhotoInsertSize.Small:
                return SmallCentimetres;
            case PhotoInsertSize.Medium:
                return MediumCentimetres;
            default:
                return LargeCentimetres;
        }
    }

    /// <summary>
    /// Converts a size to the height Excel measures images in.
    /// </summary>
    /// <param name="size">The size to convert.</param>
    /// <returns>The height, in Points.</returns>
    public static double ToPoints(PhotoInsertSize size)
    {
        // Example: medium is 3.37 cm × 28.3465, about 95.53 points; large is 5.93 cm, about 168.09
        // points.
        return ToCentimetres(size) * PointsPerCentimetre;
    }

    /// <summary>
    /// Interprets a configured size name.
    /// </summary>
    /// <param name="value">The configured value - a name, or anything else.</param>
    /// <returns>
    /// The matching size, compared case-insensitively; <see cref="Default"/> for anything
    /// unrecognised. An unreadable configuration must not block an insert.
    /// </returns>
    public static PhotoInsertSize Parse(string? value)
    {
        // Null becomes empty, which matches neither name and so falls through to Large.
        var trimmed = (value ?? string.Empty).Trim();
        if (string.Equals(trimmed, nameof(PhotoInsertSize.Small), StringComparison.OrdinalIgnoreCase))
        {
            return PhotoInsertSize.Small;
        }

        if (string.Equals(trimmed, nameof(PhotoInsertSize.Medium), StringComparison.OrdinalIgnoreCase))
        {
            return PhotoInsertSize.Medium;
        }

        // Returns Large directly rather than Default, so the two only agree while Default stays
        // Large.
        return PhotoInsertSize.Large;
    }

    /// <summary>
    /// Formats a size in the invariant casing the configuration is stored in.
    /// </summary>
    /// <param name="size">The size to format.</param>
    /// <returns>"Small", "Medium" or "Large" - the same spelling the configuration stores.</returns>
    public static string Format(PhotoInsertSize size)
    {
        // Undefined enum values format as "Large", matching how ToCentimetres treats them.
        switch (size)
        {
            case PhotoInsertSize.Small:
                return nameof(PhotoInsertSize.Small);
            case PhotoInsertSize.Medium:
                return nameof(PhotoInsertSize.Medium);
            default:
                return nameof(PhotoInsertSize.Large);
        }
    }
}
