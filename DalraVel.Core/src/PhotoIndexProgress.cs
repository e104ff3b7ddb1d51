namespace DalraVel.Core;

/// <param name="Inserted">Photo rows written so far by the current write.</param>
/// <param name="Total">Photo rows the current write will make.</param>
/// <param name="Stage">What the index is doing, for the progress line.</param>
public sealed record PhotoIndexProgress(int Inserted, int Total, string Stage);
