/*
 * Locks a stored user with an encrypted secret, checks the license's account limit and removes
 * references held by deleted users. Each method works through _userDatabase queries, and only
 * LockUserAsync saves a user itself.
 */
#pragma warning disable IDE0005

using Oblatix.ManicTime.Server.Licenses;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Oblatix.ManicTime.Server.Notifications;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
		{
			using var _p = Profiler.Task(nameof(UserService) + "." + nameof(LockUserAsync));

			// Any IUserSource that is not a ManicTimeUser fails this cast.
			var lockedUser = (ManicTimeUser)user;
			if (string.IsNullOrEmpty(lockedUser.LockSecret))
				throw new ArgumentException("LockUser arguments are missing.");

			// SingleOrDefault throws if several users share this type and key; none found returns
			// null without saving.
			var dbUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(lockedUser.UserType, lockedUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
			if (dbUser == null)
				return null;

			// The secret is stored only in encrypted form, and the saved user is returned.
			var lockedDbUser = dbUser.Lock(TripleDesCipher.Encrypt(lockedUser.LockSecret));
			return await _userDatabase.SaveAsync(lockedDbUser, cancellationToken).ConfigureAwait(false);
		}

		// Doesn't lock the user to database, but returns info on whether the user would be within the currently set limits.
		public async Task<bool> CanUserBeCreatedAsync(CancellationToken cancellationToken)
		{
			var license = _licenseReader.GetLicense();

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);

			// Archived users are excluded; with no license the limit is 1, so one existing user
			// already returns false.
			return (users.Length < (license?.Details.AccountCount ?? 1));
		}

		public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
		{
			using var _p = Profiler.Task(nameof(UserService) + ".RemoveAllDeletedUserReferences");

			// Deleted users are only returned with IncludeMarkedAsDeleted, and each is cleaned up
			// one after another.
			var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
			foreach (var deletedUser in allUsers.Where(a => a.Deleted))
				await RemoveAllUserReferencesAsync(deletedUser, cancellationToken);
		}
	}
}
