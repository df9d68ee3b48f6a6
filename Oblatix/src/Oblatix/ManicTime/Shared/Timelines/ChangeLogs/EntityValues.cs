using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// The values of one change log entity by camelCase field name, serialized as a JSON object whose
/// date-like strings are read as written, so a time interval keeps its offset.
/// </summary>
[JsonConverter(typeof(EntityValuesJsonConverter))]
public sealed class EntityValues
{
	private readonly JObject _values;

	private EntityValues(JObject values)
	{
		_values = values;
	}

	/// <summary>
	/// Drops the null values. When a name occurs twice, the last non-null value wins.
	/// </summary>
	public static EntityValues CreateNonNullValues(params KeyValuePair<string, object?>[] values)
	{
		var result = new JObject();
		foreach (var (name, value) in values)
		{
			if (value != null)
			{
				result[name] = value as JToken ?? JToken.FromObject(value);
			}
		}

		return new EntityValues(result);
	}

	/// <summary>The value of that field, or default when it is missing.</summary>
	public T? Get<T>(string name)
	{
		return _values.TryGetValue(name, out var value) && value.Type != JTokenType.Null ? value.ToObject<T>() : default;
	}

	/// <summary>A copy of the values as a JSON object.</summary>
	public JObject ToJObject() => (JObject)_values.DeepClone();

	private class EntityValuesJsonConverter : JsonConverter<EntityValues>
	{
		public override void WriteJson(JsonWriter writer, EntityValues? value, JsonSerializer serializer)
		{
			if (value == null)
			{
				writer.WriteNull();
				return;
			}

			value._values.WriteTo(writer);
		}

		public override EntityValues? ReadJson(JsonReader reader, Type objectType, EntityValues? existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}

			var dateParseHandling = reader.DateParseHandling;
			reader.DateParseHandling = DateParseHandling.None;
			try
			{
				return new EntityValues(JObject.Load(reader));
			}
			finally
			{
				reader.DateParseHandling = dateParseHandling;
			}
		}
	}
}
