using System.Collections.Concurrent;

/// <summary>
/// Keeps the limit worked out for each stored licence text, so a key is checked once.
/// </summary>
internal class LicenseDataCache {
    private readonly ConcurrentDictionary<string, DateFilterOptions?> limits = new();

    public DateFilterOptions? GetOrAdd(string licenseText, Func<DateFilterOptions?> getLimit) {
        return limits.GetOrAdd(licenseText, _ => getLimit());
    }
}
