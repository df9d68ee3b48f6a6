using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.Configuration;

/// <summary>
/// This server keeps one organisation.
/// </summary>
public class MultitenancySettings : IMultitenancySettings
{
	public bool Enabled => false;
}
