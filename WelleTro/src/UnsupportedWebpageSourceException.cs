using System;

namespace WelleTro {
/// <summary>
/// Keeps the source identifier and URL from construction; the message goes to
/// InvalidOperationException.
/// </summary>
public sealed class UnsupportedWebpageSourceException(string sourceId, string sourceUrl, string message) : InvalidOperationException(message) {
	public string SourceId { get; } = sourceId;
	public string SourceUrl { get; } = sourceUrl;
}
}
