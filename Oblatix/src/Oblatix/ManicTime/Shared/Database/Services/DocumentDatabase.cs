/*
 * Stores records of one type as documents with an int id, on top of the cached document database.
 * Configure must run before any other call, since it creates the inner database that every read
 * and write goes through. Saving picks create or update from the id. Deleting reads all records
 * and deletes the matching ones in one batch.
 */
using System.Globalization;
using System.Linq.Expressions;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Database.Services;

/// <summary>
/// Records of one type kept as documents of the Core database under an int id; a record saved with
/// id 0 is new and gets the next id.
/// </summary>
public abstract class DocumentDatabase<T> : IDocumentDatabase where T : class
{
	private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
	/// <summary>
	/// Kept as an expression because the document configuration needs it to build the id setter;
	/// _getId is its compiled form, used for reads.
	/// </summary>
	private readonly Expression<Func<T, int>> _id;
	private readonly Func<T, int> _getId;
	private DocumentDatabaseWithCaching<T, int, T> _documentDatabase = null!;

	protected DocumentDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, Expression<Func<T, int>> id)
	{
		_documentDatabaseFactory = documentDatabaseFactory;
		_id = id;
		_getId = id.Compile();
	}

	public Task<T[]> GetAllAsync(CancellationToken cancellationToken) => _documentDatabase.GetAllAsync(cancellationToken);

	public async Task<T> SaveAsync(T record, CancellationToken cancellationToken)
	{
		// An id of 0 marks a new record, which the auto-increment configuration numbers past the
		// highest stored id.
		var command = _getId(record) == 0 ? DocumentDatabaseBatchCommand.Create(record) : DocumentDatabaseBatchCommand.Update(record);
		// One command yields one stored record, so Single takes the returned copy that carries the
		// assigned id.
		return (await _documentDatabase.ExecuteBatchAsync(new[] { command }, cancellationToken).ConfigureAwait(false)).Single();
	}

	public Task DeleteAsync(int id, CancellationToken cancellationToken) => DeleteAllAsync(r => _getId(r) == id, cancellationToken);

	protected async Task DeleteAllAsync(Func<T, bool> where, CancellationToken cancellationToken)
	{
		var records = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		var commands = records.Where(where).Select(DocumentDatabaseBatchCommand.Delete<T>).ToArray();
		await _documentDatabase.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
	}

	void IDocumentDatabase.Configure()
	{
		var configuration = DocumentConfiguration.Create<T>()
			.SetDocumentType(typeof(T).Name)
			.SetId(_id, isAutoIncrement: true);
		_documentDatabase = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(configuration,
			d => d, int.Parse, r => r, i => i.ToString(CultureInfo.InvariantCulture), _getId, _ => null, _ => DateTime.MinValue,
			TimeSpan.FromMinutes(5)));
	}
}
