/*
 * Immutable record pairing a success flag with a message, compared by value.
 */
namespace GC.UI.Server;

public sealed record LaunchResultDto(bool Ok, string Message);
