namespace Oblatix.ManicTime.Shared.DocumentDb;

public enum DocumentDatabaseBatchCommandType
{
	Create,
	Update,
	Delete
}

/// <summary>
/// One write of a batch: create a new document, update a stored one (its timestamp must be the
/// stored one) or delete one.
/// </summary>
public record DocumentDatabaseBatchCommand<T>(DocumentDatabaseBatchCommandType Type, T Document);

public static class DocumentDatabaseBatchCommand
{
	public static DocumentDatabaseBatchCommand<T> Create<T>(T document) => new(DocumentDatabaseBatchCommandType.Create, document);

	public static DocumentDatabaseBatchCommand<T> Update<T>(T document) => new(DocumentDatabaseBatchCommandType.Update, document);

	public static DocumentDatabaseBatchCommand<T> Delete<T>(T document) => new(DocumentDatabaseBatchCommandType.Delete, document);
}
