/*
 * Document store of tag combination lists, keyed by Id.
 */
using Oblatix.ManicTime.Server.Tags.CombinationList;
using Oblatix.ManicTime.Shared.Database.Services;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public class TagCombinationListDatabase : DocumentDatabase<TagCombinationList>
{
	public TagCombinationListDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory) : base(documentDatabaseFactory, l => l.Id)
	{
	}

	/// <summary>
	/// The always-true predicate removes every list this database can see.
	/// </summary>
	public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => DeleteAllAsync(_ => true, cancellationToken);
}
