using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
	ViewTimelines,
	EditTimelines,
	EditContent,
	EditSettings,
	CreateSetup,
	/// <summary>
	/// Granted to read-only (demo) sessions, whose writes are skipped; no role of this server grants it.
	/// </summary>
	ModifyNotAllowed
}

/// <summary>
/// The operations the signed-in user is granted by their server roles.
/// </summary>
public class AuthorizationToken
{
	public static readonly AuthorizationToken NotSet = new(Array.Empty<Operation>());

	public AuthorizationToken(IEnumerable<Operation> operations)
	{
		Operations = operations.ToHashSet();
	}

	public IReadOnlySet<Operation> Operations { get; }

	public bool IsAuthorized(Operation operation) => Operations.Contains(operation);

	public void AssertAuthorized(Operation operation)
	{
		if (!IsAuthorized(operation))
			throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
	}
}

public interface IAuthorizationTokenAccessor
{
	AuthorizationToken Token { get; }
}

public interface IUserAccessor
{
	ServerUser User { get; }
}
