/*
 * Reads and edits settings sections through typed setting facts, serializing values with camelCase
 * property names. The blob passed in is deep-cloned, so edits never touch the caller's object, but
 * Serialize returns the live copy.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// An editable copy of a JSON settings blob whose sections are named by setting facts (camelCase).
/// </summary>
public class DynamicSettings
{
	private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
	private readonly JObject _values;

	public DynamicSettings(JObject? values)
	{
		_values = (JObject?)values?.DeepClone() ?? new JObject();
	}

	public T? Get<T>(SettingFact<T> fact)
	{
		var value = _values[fact.Key];
		// A missing key and an explicit JSON null both give default(T).
		return value == null || value.Type == JTokenType.Null ? default : value.ToObject<T>(Serializer);
	}

	public DynamicSettings Update<T>(SettingFact<T> fact, T value)
	{
		// Null is stored as JSON null rather than removing the key.
		_values[fact.Key] = value == null ? JValue.CreateNull() : JToken.FromObject(value, Serializer);
		return this;
	}

	public JObject Serialize() => _values;
}
