/*
 * Immutable record wrapping a single path string, compared by value.
 */
namespace GC.UI.Server;

public sealed record PathRequest(string Path);
