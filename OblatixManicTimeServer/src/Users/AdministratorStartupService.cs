/*
 * At startup, sets up the cipher key first and then, only on an empty user database, builds the
 * administrator from the settings file. The new administrator is saved, added to the
 * Administrators role and given its server tag timeline, in that order, because the last two steps
 * need the id assigned on save. StopAsync has nothing to undo.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Sets up the cipher key and, while no user exists, creates an administrator from the settings
/// file's AdministratorUsername and AdministratorPassword.
/// </summary>
public class AdministratorStartupService : IStartupService
{
	private readonly GlobalAppSettings _appSettings;
	private readonly IUserDatabase _userDatabase;
	private readonly ServerRoleDatabase _serverRoleDatabase;
	private readonly PasswordHasher _passwordHasher;
	private readonly TokenGenerator _tokenGenerator;
	private readonly ServerTagTimelineService _serverTagTimelineService;

	public AdministratorStartupService(GlobalAppSettings appSettings, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase,
		PasswordHasher passwordHasher, TokenGenerator tokenGenerator, ServerTagTimelineService serverTagTimelineService)
	{
		_appSettings = appSettings;
		_userDatabase = userDatabase;
		_serverRoleDatabase = serverRoleDatabase;
		_passwordHasher = passwordHasher;
		_tokenGenerator = tokenGenerator;
		_serverTagTimelineService = serverTagTimelineService;
	}

	public async Task StartAsync(CancellationToken cancellationToken)
	{
		// This runs before the user check so the key is set on every start; Encrypt below and all
		// later Encrypt and Decrypt calls throw InvalidOperationException without it.
		TripleDesCipher.Initialize(_appSettings);
		// Any existing user, administrator or not, skips the creation.
		if ((await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Length > 0)
			return;

		var snapshot = _appSettings.GetSnapshot();
		// The username is trimmed, so one made only of spaces becomes empty and leads to the
		// warning; the password is used as given.
		var username = snapshot.Get<string>("AdministratorUsername")?.Trim();
		var password = snapshot.Get<string>("AdministratorPassword");
		if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
		{
			ApplicationLog.WriteWarning("No user exists and the settings file names no AdministratorUsername and AdministratorPassword.");
			return;
		}

		// Only the first name argument is lowercased, so "Admin" gives "admin", "Admin", "Admin".
		// The two tokens are generated separately and stored encrypted, and user id 0 makes
		// SaveAsync assign the next free id.
		var administrator = await _userDatabase.SaveAsync(ServerUser.CreateNew(ManicTimeUser.Type, username.ToLowerInvariant(), username, username,
			_passwordHasher.HashPassword(password), TripleDesCipher.Encrypt(_tokenGenerator.Generate()),
			TripleDesCipher.Encrypt(_tokenGenerator.Generate()), null, 0), cancellationToken).ConfigureAwait(false);
		// The id of the returned user is used, because the id is only assigned by the save.
		await _serverRoleDatabase.AddUserToRoleAsync(ServerRoleDatabase.Administrators, administrator.UserId, cancellationToken).ConfigureAwait(false);
		await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(administrator, cancellationToken).ConfigureAwait(false);
		ApplicationLog.WriteInfo("Administrator {0} created.", username);
	}

	public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
