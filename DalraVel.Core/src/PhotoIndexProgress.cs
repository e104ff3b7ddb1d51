namespace DalraVel.Core;

/// <param name="Inserted">Property rows written so far by the current write.</param>
/// <param name="Total">Property rows the full index will contain.</param>
/// <param name="Stage">What the index is doing, for the progress line.</param>
public sealed record PhotoIndexProgress(int Inserted, int Total, string Stage);
