using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Commands.RequestPasswordReset;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.AccountPage;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Account;

/// <summary>
/// What a ManicTime account does without signing in: activate its invitation with the lock secret,
/// ask for a password reset and set a new password with the reset secret. Wrong secrets give 400.
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("ui-api/account")]
public class AccountController : ControllerBase
{
	private readonly IUserService _userService;
	private readonly TokenGenerator _tokenGenerator;

	public AccountController(IUserService userService, TokenGenerator tokenGenerator)
	{
		_userService = userService;
		_tokenGenerator = tokenGenerator;
	}

	[HttpPost("activate")]
	public async Task<IActionResult> ActivateAsync(ActivateAccountRequest request, CancellationToken cancellationToken)
	{
		var userSource = _userService.CreateUserSource(request.Username, null, request.Password, _tokenGenerator.Generate(), _tokenGenerator.Generate(), request.LockSecret);
		return await _userService.UnlockUserAsync(userSource, cancellationToken).ConfigureAwait(false) == null ? BadRequest() : Ok();
	}

	/// <summary>
	/// The reset secret is made here. No mail sender exists, so it goes to the server log for the
	/// administrator to hand on, never to the caller; the answer is the same whether the account exists or not.
	/// </summary>
	[HttpPost("forgot-password")]
	public async Task ForgotPasswordAsync(RequestPasswordResetCommand command, CancellationToken cancellationToken)
	{
		var secret = _tokenGenerator.Generate();
		var manicTimeUser = new ManicTimeUser(command.Username, null, null, null, null, null, secret) { PasswordResetDate = DateTime.Now };
		var user = await _userService.ForgetPasswordAsync(manicTimeUser, cancellationToken).ConfigureAwait(false);
		if (user != null)
			ApplicationLog.WriteInfo("Password reset asked for user {0}, reset secret {1}", user.UserId, secret);
	}

	[HttpPost("reset-password")]
	public async Task<IActionResult> ResetPasswordAsync(ResetPasswordRequest request, CancellationToken cancellationToken)
	{
		var manicTimeUser = new ManicTimeUser(request.Username, null, request.Password, _tokenGenerator.Generate(), _tokenGenerator.Generate(), null, request.PasswordResetSecret);
		return await _userService.ResetPasswordAsync(manicTimeUser, cancellationToken).ConfigureAwait(false) == null ? BadRequest() : Ok();
	}
}
