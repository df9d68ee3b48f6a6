using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public static class DocumentConfiguration
{
	public static DocumentConfiguration<T> Create<T>() where T : class => new();
}

/// <summary>
/// How documents of one type are stored: their type name, id, owner, unique key and timestamp
/// columns, and the properties left out of the JSON body. Every method returns the configuration.
/// </summary>
public class DocumentConfiguration<T> where T : class
{
	private static readonly JsonSerializerSettings ReadSettings = new() { DateParseHandling = DateParseHandling.None };
	private readonly HashSet<string> _notSerialized = new();
	private Action<T, string>? _setId;
	private Action<T, object?>? _setTimestamp;
	private Action<T, object?>? _setUpdatedUtcTime;
	private Func<T, DocumentMetadata, T>? _updateDocumentMetadata;

	internal string DocumentType { get; private set; } = typeof(T).Name;
	internal Func<T, string> GetId { get; private set; } = _ => throw new InvalidOperationException($"No id is set for {typeof(T).Name}.");
	internal bool IsAutoIncrement { get; private set; }
	internal Func<T, string>? GetOwner { get; private set; }
	internal Func<T, string>? GetKey { get; private set; }
	internal Func<T, string?>? GetTimestamp { get; private set; }
	internal Func<string, string>? NextTimestamp { get; private set; }

	public DocumentConfiguration<T> SetDocumentType(string documentType)
	{
		DocumentType = documentType;
		return this;
	}

	/// <summary>
	/// With isAutoIncrement, a created document whose id is 0 gets the highest stored id plus one.
	/// </summary>
	public DocumentConfiguration<T> SetId<TId>(Expression<Func<T, TId>> id, bool isAutoIncrement)
	{
		var get = id.Compile();
		var set = Setter(id);
		GetId = d => Convert.ToString(get(d), CultureInfo.InvariantCulture)!;
		_setId = (d, value) => set(d, Convert.ChangeType(value, typeof(TId), CultureInfo.InvariantCulture));
		IsAutoIncrement = isAutoIncrement;
		return this;
	}

	public DocumentConfiguration<T> SetComputedOwner(Func<T, string> owner)
	{
		GetOwner = owner;
		return this;
	}

	/// <summary>
	/// A key unique among the documents of this type; without one, the id is the key.
	/// </summary>
	public DocumentConfiguration<T> SetComputedKey(Func<T, string> key)
	{
		GetKey = key;
		return this;
	}

	public DocumentConfiguration<T> DoNotSerialize<TP>(Expression<Func<T, TP>> property)
	{
		_notSerialized.Add(Member(property).Name);
		return this;
	}

	/// <summary>
	/// An update must carry the stored timestamp; each write stores next(the one before), a create
	/// next of the sequence's start.
	/// </summary>
	public DocumentConfiguration<T> SetComputedTimestamp(Expression<Func<T, string>> timestamp, Func<string, string> next)
	{
		GetTimestamp = timestamp.Compile();
		_setTimestamp = Setter(timestamp);
		NextTimestamp = next;
		return this;
	}

	/// <summary>
	/// The property that receives the time of the last write.
	/// </summary>
	public DocumentConfiguration<T> SetUpdatedUtcTime(Expression<Func<T, DateTime>> updatedUtcTime)
	{
		_setUpdatedUtcTime = Setter(updatedUtcTime);
		return this;
	}

	/// <summary>
	/// Called with the stored metadata after every read and write, to restore what the body lacks.
	/// </summary>
	public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
	{
		_updateDocumentMetadata = updateDocumentMetadata;
		return this;
	}

	internal string Serialize(T document)
	{
		var json = JObject.FromObject(document);
		foreach (var name in _notSerialized)
			json.Remove(name);
		return json.ToString(Formatting.None);
	}

	internal T Deserialize(string body, DocumentMetadata metadata)
	{
		var document = JsonConvert.DeserializeObject<T>(body, ReadSettings)!;
		_setId?.Invoke(document, metadata.Id);
		_setTimestamp?.Invoke(document, metadata.Timestamp);
		_setUpdatedUtcTime?.Invoke(document, metadata.UpdatedUtcTime);
		return _updateDocumentMetadata?.Invoke(document, metadata) ?? document;
	}

	private static MemberInfo Member<TP>(Expression<Func<T, TP>> property) => ((MemberExpression)property.Body).Member;

	private static Action<T, object?> Setter<TP>(Expression<Func<T, TP>> property)
	{
		var info = (PropertyInfo)Member(property);
		return (d, value) => info.SetValue(d, value);
	}
}
