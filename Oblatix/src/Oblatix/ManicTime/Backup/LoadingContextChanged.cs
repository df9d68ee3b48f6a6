namespace Oblatix.ManicTime.Backup;

/// <summary>
/// Progress text of a long setup operation, shown by the setup pages while they load.
/// </summary>
public record LoadingContextChanged(string? LoadingText);
