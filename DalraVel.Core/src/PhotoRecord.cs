namespace DalraVel.Core;

/// <summary>
/// One photo file, with the codes parsed from its name.
/// </summary>
/// <param name="FileName">The file name without its directory.</param>
/// <param name="FullPath">The full path of the file.</param>
/// <param name="SeasonPrefix">The season prefix taken from the start of the name.</param>
/// <param name="FullSku">The season and model codes joined by the separator; with no season the model, and with no model the name without its extension.</param>
/// <param name="ModelCode">The model code.</param>
/// <param name="ColorCode">The colour code.</param>
/// <param name="Kind">Whether the photo shows the front, the back or something else.</param>
/// <param name="FileSize">The file size in bytes.</param>
/// <param name="ModifiedAtUtc">When the file was last written, in UTC.</param>
public sealed record PhotoRecord(
    string FileName,
    string FullPath,
    string SeasonPrefix,
    string FullSku,
    string ModelCode,
    string ColorCode,
    PhotoKind Kind,
    long FileSize,
    DateTime ModifiedAtUtc);
