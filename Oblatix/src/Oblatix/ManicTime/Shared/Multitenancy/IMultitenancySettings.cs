namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>
/// Whether the server keeps several organisations (tenants) apart.
/// </summary>
public interface IMultitenancySettings
{
	bool Enabled { get; }
}
