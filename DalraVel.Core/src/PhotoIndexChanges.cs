/*
 * Carries the row counts from a photo index write; Preserved defaults to zero.
 */
namespace DalraVel.Core;

public sealed record PhotoIndexChanges(int Written, int Removed, int Total, int Preserved = 0);
