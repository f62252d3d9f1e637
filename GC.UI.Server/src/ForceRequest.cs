/*
 * Immutable record carrying a single boolean Force flag, with value-based equality.
 */
namespace GC.UI.Server;

public sealed record ForceRequest(bool Force);
