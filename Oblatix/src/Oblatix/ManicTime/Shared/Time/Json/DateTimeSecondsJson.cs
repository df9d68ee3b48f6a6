using System.Globalization;

namespace Oblatix.ManicTime.Shared.Time.Json;

/// <summary>
/// The text form of DateTimeSeconds, yyyy-MM-ddTHH:mm:ss with the invariant culture.
/// </summary>
public static class DateTimeSecondsJson
{
	public const string Format = "yyyy-MM-ddTHH:mm:ss";

	public static string Serialize(DateTimeSeconds value) => value.DateTime.ToString(Format, CultureInfo.InvariantCulture);
}
