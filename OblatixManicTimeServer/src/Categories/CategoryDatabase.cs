/*
 * Stores which category each group belongs to in a cached document database, one document per
 * group. A document's key is its schema type name and key hash, and its owner is its category
 * name. Reading a category is therefore a lookup by owner, and saving a group is a lookup by key.
 * The backing database is created only in IDocumentDatabase.Configure, which must run before
 * either method. Until then the field is null.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Categories;

/// <summary>
/// A group assigned to a category; a group belongs to one category at a time.
/// </summary>
public class CategoryGroup
{
	/// <summary>
	/// Zero for a group that has not been stored; the auto-increment id in Configure fills it in.
	/// </summary>
	public int Id { get; set; }
	public string CategoryName { get; set; } = "";
	public CategoryGroupKey CategoryGroupKey { get; set; } = null!;
}

public interface ICategoryDatabase
{
	Task<IEnumerable<CategoryGroup>> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken);

	/// <summary>
	/// Assigns the group to the category, moving it out of the one it was in.
	/// </summary>
	Task<CategoryGroup> SaveCategoryGroupAsync(string categoryName, CategoryGroupKey categoryGroupKey, CancellationToken cancellationToken);
}

/// <summary>
/// The category assignments as documents, one per group, keyed by schema type and key hash.
/// </summary>
public class CategoryDatabase : ICategoryDatabase, IDocumentDatabase
{
	private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
	/// <summary>
	/// Shared by all saves on the one instance, so the read and write of one save cannot interleave
	/// with those of another.
	/// </summary>
	private readonly AsyncLock _updateLock = new();
	private DocumentDatabaseWithCaching<CategoryGroup, int, CategoryGroup> _documentDatabase = null!;

	public CategoryDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory)
	{
		_documentDatabaseFactory = documentDatabaseFactory;
	}

	public async Task<IEnumerable<CategoryGroup>> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken)
	{
		return await _documentDatabase.GetByOwnerAsync(categoryName, cancellationToken).ConfigureAwait(false);
	}

	public async Task<CategoryGroup> SaveCategoryGroupAsync(string categoryName, CategoryGroupKey categoryGroupKey, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("CategoryDatabase.Save");
		using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			// The key lookup finds the group's document whatever category it is in now.
			var stored = await _documentDatabase.GetByKeyAsync(Key(categoryGroupKey), cancellationToken).ConfigureAwait(false);
			// Reusing the stored id makes the write replace that document. For example, a group
			// stored with Id 7 under "Work" and saved again under "Other" keeps Id 7, and because
			// the owner is computed from CategoryName it drops out of Work's list.
			var group = new CategoryGroup { Id = stored?.Id ?? 0, CategoryName = categoryName, CategoryGroupKey = categoryGroupKey };
			// A new group gets Id 0 and is created; a known group is updated.
			var command = stored == null ? DocumentDatabaseBatchCommand.Create(group) : DocumentDatabaseBatchCommand.Update(group);
			// One command is sent, so exactly one result is expected.
			return (await _documentDatabase.ExecuteBatchAsync(new[] { command }, cancellationToken).ConfigureAwait(false)).Single();
		}
	}

	/// <summary>
	/// A schema type name S and hash H give the key "S/H", the same form Configure uses as the
	/// computed key.
	/// </summary>
	private static string Key(CategoryGroupKey key) => $"{key.SchemaTypeName}/{key.KeyHash}";

	void IDocumentDatabase.Configure()
	{
		var configuration = DocumentConfiguration.Create<CategoryGroup>()
			.SetDocumentType("CategoryGroup")
			.SetId(g => g.Id, isAutoIncrement: true)
			.SetComputedOwner(g => g.CategoryName)
			.SetComputedKey(g => Key(g.CategoryGroupKey));
		_documentDatabase = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(configuration,
			d => d, Convert.ToInt32, g => g, Convert.ToString, g => g.Id, _ => null, _ => DateTime.MinValue, TimeSpan.FromMinutes(5)));
	}
}

public class CategoriesModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		// AsImplementedInterfaces exposes the one singleton as both ICategoryDatabase and
		// IDocumentDatabase, so the instance that gets configured is the one callers use, with one
		// lock and one cache.
		builder.RegisterType<CategoryDatabase>().AsImplementedInterfaces().SingleInstance();
	}
}
