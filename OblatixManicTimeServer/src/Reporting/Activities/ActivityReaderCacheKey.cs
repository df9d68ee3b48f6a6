/*
 * Builds the cache key for activity reads: timeline key A, bounds F and T and refresh id r give
 * "A,F_T_r", where F and T are the bounds' JSON serialization.
 */
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Time.Json;

namespace Oblatix.ManicTime.Server.Reporting.Activities;

public static class ActivityReaderCacheKey
{
    public static string Format(string timelineKey, DateTimeSeconds from, DateTimeSeconds to, string refreshId)
    {
        return $"{timelineKey},{Format(@from)}_{Format(to)}_{refreshId}";
    }

    private static string Format(DateTimeSeconds dateTimeSeconds)
    {
        return DateTimeSecondsJson.Serialize(dateTimeSeconds);
    }
}
