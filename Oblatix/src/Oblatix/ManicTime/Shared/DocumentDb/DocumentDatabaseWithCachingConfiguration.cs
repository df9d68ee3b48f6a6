using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public static class DocumentDatabaseWithCachingConfiguration
{
	/// <summary>
	/// The documents live in the Core database unless databaseType names another.
	/// </summary>
	public static DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDocument> Create<TEntity, TId, TDocument>(
		DocumentConfiguration<TDocument> documentConfiguration,
		Func<TDocument, TEntity> createEntity,
		Func<string, TId> parseId,
		Func<TEntity, TDocument> createDocument,
		Func<TId, string> formatId,
		Func<TEntity, TId> getId,
		Func<TEntity, RandomSequence?> getTimestamp,
		Func<TEntity, DateTime> getUpdatedUtcTime,
		TimeSpan refreshPeriod,
		DatabaseTypes databaseType = DatabaseTypes.Core)
		where TEntity : class
		where TDocument : class
	{
		return new(documentConfiguration, createEntity, parseId, createDocument, formatId, getId, getTimestamp, getUpdatedUtcTime, refreshPeriod, databaseType);
	}
}

/// <summary>
/// A document type and how its documents map to the entities that callers get, and how often the
/// memory copy is read again from the database.
/// </summary>
public record DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDocument>(
	DocumentConfiguration<TDocument> DocumentConfiguration,
	Func<TDocument, TEntity> CreateEntity,
	Func<string, TId> ParseId,
	Func<TEntity, TDocument> CreateDocument,
	Func<TId, string> FormatId,
	Func<TEntity, TId> GetId,
	Func<TEntity, RandomSequence?> GetTimestamp,
	Func<TEntity, DateTime> GetUpdatedUtcTime,
	TimeSpan RefreshPeriod,
	DatabaseTypes DatabaseType)
	where TEntity : class
	where TDocument : class;
