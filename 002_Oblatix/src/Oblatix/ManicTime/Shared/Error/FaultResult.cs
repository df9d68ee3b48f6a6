namespace Oblatix.ManicTime.Shared.Error;

/// <summary>
/// Why an operation was refused: a message and the kind of fault.
/// </summary>
public record FaultResult(string Message, string Kind);
