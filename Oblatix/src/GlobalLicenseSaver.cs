/*
 * Writes a license range into the global client settings. An assigned license must first get date
 * filter options from the license data provider for its start and end. The formatted license is
 * then stored under the licensing setting through a global-scope updater, and the change is
 * committed.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

internal class GlobalLicenseSaver {
    private readonly GlobalAppSettings globalAppSettings;
    private readonly LicenseDataProvider licenseDataProvider;

    public GlobalLicenseSaver(GlobalAppSettings globalAppSettings, LicenseDataProvider licenseDataProvider) {
        this.globalAppSettings = globalAppSettings;
        this.licenseDataProvider = licenseDataProvider;
    }

    public async Task SaveLicenseAsync(ValueRange license, CancellationToken cancellationToken = default) {
        // Only assigned (keyed) licenses are checked; a trial is saved as it is.
        if (license.Kind == RangeKind.Assigned) {
            DateFilterOptions? dateFilterOptions = licenseDataProvider.GetDateFilterOptions(license.Start, license.End);
            if (dateFilterOptions == null) {
                // A null result stops the save with an exception that has no message, so nothing
                // is written for that license.
                throw new InvalidOperationException();
            }
        }

        ClientSettingsLicensingDto licensing = new() {
            License = license.Format(),
        };

        using IGlobalAppSettingsUpdater globalUpdater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        var clientSettings = globalUpdater.GetClientSettings();
        // The `with` copy replaces only Global: the existing global settings are loaded into
        // DynamicSettings, the Licensing fact is updated, and the result is serialized back.
        globalUpdater.SetClientSettings(clientSettings with {
          Global = new DynamicSettings(clientSettings.Global)
            .Update(SettingFacts.Licensing, licensing)
            .Serialize()
        });
        // Nothing is saved until this commit runs; the `using` declaration disposes the updater
        // when the method ends.
        await globalUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
