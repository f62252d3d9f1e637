/*
 * Immutable record pairing a source identifier with a model identifier, compared by value.
 */
namespace GC.UI.Server;

public sealed record DownloadRequest(string SourceId, string ModelId);
