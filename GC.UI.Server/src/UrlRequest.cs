/*
 * Immutable record wrapping a single URL string, compared by value.
 */
namespace GC.UI.Server;

public sealed record UrlRequest(string Url);
