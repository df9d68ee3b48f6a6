namespace Oblatix.ManicTime.Server.Licenses;

/// <summary>
/// A stored licence: its text (Info; Kind None is the trial) and the limit it grants.
/// </summary>
internal record StoredLicense(ValueRange Info, DateFilterOptions Limit)
{
	/// <summary>
	/// The licensed seats, under the name the user service reads them by.
	/// </summary>
	public LicenseDetails Details => new(Limit.Count);
}

internal record LicenseDetails(int? AccountCount);
