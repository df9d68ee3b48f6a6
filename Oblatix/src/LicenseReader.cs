using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Licenses;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// Reads the server licence stored in the global client settings, with the limit it grants. A
/// trial (RangeKind.None) allows one active user; a key counts only when the licence data
/// provider accepts it, otherwise there is no licence.
/// </summary>
internal class LicenseReader {
    private static readonly DateFilterOptions TrialLimit = new(false, null, 1);

    private readonly GlobalAppSettings globalAppSettings;
    private readonly LicenseDataProvider licenseDataProvider;
    private readonly LicenseDataCache licenseDataCache;

    public LicenseReader(GlobalAppSettings globalAppSettings, LicenseDataProvider licenseDataProvider, LicenseDataCache licenseDataCache) {
        this.globalAppSettings = globalAppSettings;
        this.licenseDataProvider = licenseDataProvider;
        this.licenseDataCache = licenseDataCache;
    }

    public StoredLicense? ReadLicense() {
        var text = new DynamicSettings(globalAppSettings.GetSnapshot().GetClientSettings().Global).Get(SettingFacts.Licensing)?.License;
        var info = ValueRange.Parse(text);
        if (info == null) {
            return null;
        }

        var limit = info.Kind == RangeKind.None
            ? TrialLimit
            : licenseDataCache.GetOrAdd(text!, () => licenseDataProvider.GetLicenseLimitForFree(info.Start, info.End));
        return limit == null ? null : new StoredLicense(info, limit);
    }

    /// <summary>
    /// The same stored licence as ReadLicense, under the name the user service reads it by.
    /// </summary>
    public StoredLicense? GetLicense() => ReadLicense();
}
