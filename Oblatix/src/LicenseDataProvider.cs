/// <summary>
/// Checks a licence name and key. Null means the key is not valid; otherwise the limit it grants:
/// Enabled when the free-upgrade period ended before this build, Date when free upgrades end and
/// Count the licensed seats.
/// </summary>
internal abstract class LicenseDataProvider {
    public abstract DateFilterOptions? GetLicenseLimitForFree(string? licenseName, string? licenseKey);

    /// <summary>
    /// The same check, under the name the licence saver calls it by.
    /// </summary>
    public DateFilterOptions? GetDateFilterOptions(string start, string end) => GetLicenseLimitForFree(start, end);
}
