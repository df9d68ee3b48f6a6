namespace Oblatix.ManicTime.Shared.Users.AccountPage;

/// <summary>
/// Activates an invited account with the lock secret of its invitation and sets its password.
/// </summary>
public record ActivateAccountRequest(string Username, string LockSecret, string Password);

/// <summary>
/// Sets a new password with the secret of a password reset request.
/// </summary>
public record ResetPasswordRequest(string Username, string PasswordResetSecret, string Password);
