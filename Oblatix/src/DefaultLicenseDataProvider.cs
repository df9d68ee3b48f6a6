// A stand-in: the licence key format is not part of this code, so this provider refuses every
// key (null) and no key passes the check. A trial needs no key and works (LicenseReader).

/// <summary>
/// The licence data provider the server registers; it accepts no key.
/// </summary>
internal class DefaultLicenseDataProvider : LicenseDataProvider {
    public override DateFilterOptions? GetLicenseLimitForFree(string? licenseName, string? licenseKey) => null;
}
