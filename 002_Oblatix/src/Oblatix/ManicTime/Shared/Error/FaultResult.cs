namespace Oblatix.ManicTime.Shared.Error;

/// <summary>
/// Why an operation was refused: a message and the kind of fault.
/// </summary>
public record FaultResult(string Message, string Kind)
{
	public static string Error(string message) => message;
}

/// <summary>
/// The kinds of fault; Value is what a FaultResult carries.
/// </summary>
public record FaultResultKind(string Value)
{
	public static readonly FaultResultKind UserDoesNotExist = new(nameof(UserDoesNotExist));
	public static readonly FaultResultKind LicenseRequired = new(nameof(LicenseRequired));
}
