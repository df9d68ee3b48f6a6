using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Shared.Categories;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>
/// What the analytics timeline views need to know beyond the timelines themselves.
/// </summary>
public class TimelinesViewHelper
{
	private readonly ICategoryDatabase _categoryDatabase;

	public TimelinesViewHelper(ICategoryDatabase categoryDatabase)
	{
		_categoryDatabase = categoryDatabase;
	}

	/// <summary>
	/// True when some group is assigned to one of the default (productivity) categories.
	/// </summary>
	public async Task<bool> IsProductivityDefinedAsync(CancellationToken cancellationToken)
	{
		foreach (var category in DefaultCategories.Get())
		{
			if ((await _categoryDatabase.GetCategoryGroupsAsync(category.Name, cancellationToken).ConfigureAwait(false)).Any())
				return true;
		}

		return false;
	}
}
