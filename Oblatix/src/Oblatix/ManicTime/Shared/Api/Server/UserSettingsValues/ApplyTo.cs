namespace Oblatix.ManicTime.Shared.Api.Server.UserSettingsValues;

/// <summary>
/// Where an auto tag applies.
/// </summary>
public enum ApplyTo
{
	/// <summary>
	/// To the timelines of the computer the activities come from.
	/// </summary>
	LocalComputer
}
