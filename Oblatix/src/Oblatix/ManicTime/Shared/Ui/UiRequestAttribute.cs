namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// Who may send a UI request.
/// </summary>
public enum UiRequestAccess
{
	/// <summary>
	/// Any signed-in user.
	/// </summary>
	User
}

/// <summary>
/// Marks a request record that the web app may send by name to ui-api/requests/{name}.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class UiRequestAttribute : Attribute
{
	public UiRequestAttribute(UiRequestAccess access)
	{
		Access = access;
	}

	public UiRequestAccess Access { get; }
}
