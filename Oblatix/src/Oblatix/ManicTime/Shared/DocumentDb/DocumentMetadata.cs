namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// The stored columns of one document besides its JSON body, handed back to the document after
/// every read and write.
/// </summary>
public record DocumentMetadata(string Id, string? Owner, string Key, string? Timestamp, DateTime UpdatedUtcTime);
