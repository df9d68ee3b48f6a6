using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// What an administrator may do with a user.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ServerUserOperation
{
	ChangeEmail,
	SetPassword,
	Lock,
	Delete,
	DeleteCustomWorkTime
}

/// <summary>
/// The operations on a user as seen by the current user: nobody locks or deletes themselves; e-mail,
/// password and lock exist only for ManicTime accounts under the ManicTime authentication type, and
/// for an archived account only while the licence has a free seat.
/// </summary>
public class UserAllowedOperationsBuilder
{
	private readonly string _authenticationType;
	private readonly int _currentUserId;
	private readonly bool _isBelowLicenseLimit;

	public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isBelowLicenseLimit)
	{
		_authenticationType = authenticationType;
		_currentUserId = currentUserId;
		_isBelowLicenseLimit = isBelowLicenseLimit;
	}

	public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
	{
		var operations = new HashSet<ServerUserOperation> { ServerUserOperation.DeleteCustomWorkTime };
		var isCurrentUser = user.UserId == _currentUserId;
		if (!isCurrentUser)
			operations.Add(ServerUserOperation.Delete);
		if (_authenticationType != ManicTimeUser.Type || user.UserType != ManicTimeUser.Type
			|| (user.ActiveStatus != UserActiveStatus.Active && !_isBelowLicenseLimit))
			return operations;
		operations.Add(ServerUserOperation.ChangeEmail);
		operations.Add(ServerUserOperation.SetPassword);
		if (!isCurrentUser)
			operations.Add(ServerUserOperation.Lock);
		return operations;
	}
}

/// <summary>
/// The allowed operations of many users, one builder for all.
/// </summary>
public class UsersAllowedOperationsBuilder
{
	private readonly UserAllowedOperationsBuilder _builder;

	public UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder builder)
	{
		_builder = builder;
	}

	public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => _builder.Build(user);
}
