namespace Oblatix.ManicTime.Server.Users.Commands.RequestPasswordReset;

/// <summary>
/// Asks for a password reset of the account with this username.
/// </summary>
public record RequestPasswordResetCommand(string Username);
