namespace DalraVel.Core;

/// <summary>
/// Where a photo is inserted relative to the active cell.
/// </summary>
public static class PhotoInsertPositions
{
    private const string Active = "Active";
    private const string Right = "Right";
    private const string Left = "Left";
    private const string Above = "Above";

    /// <summary>The position used when nothing is chosen.</summary>
    public const string Default = Right;

    /// <summary>
    /// Parse walks this array in order and returns the entry itself, so its spelling here is the
    /// canonical one.
    /// </summary>
    private static readonly string[] Names = { Active, Right, Left, Above };

    /// <summary>
    /// Resolves a name to its canonical spelling.
    /// </summary>
    /// <param name="value">A position name, or anything else.</param>
    /// <returns>The canonical name, or <see cref="Default"/> when it is unrecognised.</returns>
    public static string Parse(string? value)
    {
        foreach (var name in Names)
        {
            // Null or padded input is trimmed and compared ignoring case; " left " resolves to
            // "Left".
            if (string.Equals(name, value?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
        }

        // Empty, null and unknown names all fall back to Right rather than failing.
        return Default;
    }

    /// <summary>
    /// Works out the cell a photo should be inserted into, relative to the active cell.
    /// </summary>
    /// <param name="position">The position, relative to the active cell.</param>
    /// <param name="row">The active cell's row, counting from 1.</param>
    /// <param name="column">The active cell's column, counting from 1.</param>
    /// <param name="rows">The number of rows in the candidate collection.</param>
    /// <param name="columns">The number of columns in the candidate collection.</param>
    /// <param name="targetRow">The target cell's row, on success.</param>
    /// <param name="targetColumn">The target cell's column, on success.</param>
    /// <returns>
    /// True when both the active cell and the target are inside the candidate collection.
    /// The target is not required to hold an image - insertion places a new one, which is
    /// exactly how the first photos are put into a collection.
    /// </returns>
    public static bool TryResolve(
        string? position,
        int row,
        int column,
        int rows,
        int columns,
        out int targetRow,
        out int targetColumn)
    {
        targetRow = row;
        targetColumn = column;

        // Active matches no case, so the target stays on the active cell itself.
        switch (Parse(position))
        {
            case Right:
                targetColumn++;
                break;
            case Left:
                targetColumn--;
                break;
            case Above:
                targetRow--;
                break;
        }

        // Both cells must lie in 1..rows and 1..columns. Left from column 1 gives column 0 and
        // fails, as does Above from row 1.
        return row >= 1 && row <= rows && column >= 1 && column <= columns
            && targetRow >= 1 && targetRow <= rows
            && targetColumn >= 1 && targetColumn <= columns;
    }
}
