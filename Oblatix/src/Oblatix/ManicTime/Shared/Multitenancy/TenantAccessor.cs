namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>
/// Whose data the current code works on: a user, or everyone when UserId is null (the server itself
/// and background work started without a user).
/// </summary>
public record Tenant(int? UserId);

public interface ITenantAccessor
{
	Tenant Tenant { get; }
}

/// <summary>
/// Holds the tenant of the current async flow (a request or work it starts); without one set, the
/// tenant is the server itself.
/// </summary>
public class TenantAccessor : ITenantAccessor
{
	private static readonly AsyncLocal<Tenant?> Current = new();
	private static readonly Tenant Server = new(null);

	public Tenant Tenant => Current.Value ?? Server;

	/// <summary>
	/// Sets the tenant for the current async flow until the returned handle is disposed, which puts
	/// back the one before.
	/// </summary>
	public static IDisposable Set(Tenant tenant)
	{
		var previous = Current.Value;
		Current.Value = tenant;
		return new Restore(previous);
	}

	private sealed class Restore : IDisposable
	{
		private readonly Tenant? _previous;

		public Restore(Tenant? previous) => _previous = previous;

		public void Dispose() => Current.Value = _previous;
	}
}
