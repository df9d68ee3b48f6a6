/*
 * Turns an assignment posted by the web page into a stored category group. After the EditSettings
 * check, the category type is matched against the default categories to get the category's name.
 * The raw group key is hashed to Base32, so what CategoryDatabase stores and keys on is the hash,
 * not the key.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Categories;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Categories;

/// <summary>
/// A group of a timeline schema (an application by its key) and the default category it goes to.
/// </summary>
public record CategoryGroupAssignment(string SchemaTypeName, string GroupKey, DefaultCategoryType Category);

/// <summary>
/// Assigns groups to the default categories; needs EditSettings.
/// </summary>
[Authorize]
[Route("ui-api/admin/categories")]
public class CategoriesController : Controller
{
	private readonly ICategoryDatabase _categoryDatabase;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	public CategoriesController(ICategoryDatabase categoryDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor)
	{
		_categoryDatabase = categoryDatabase;
		_authorizationTokenAccessor = authorizationTokenAccessor;
	}

	[HttpPost]
	[Route("groups")]
	public Task<CategoryGroup> AssignGroup([FromBody] CategoryGroupAssignment assignment, CancellationToken cancellationToken)
	{
		// The authorization check runs before the category lookup and before any write.
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
		// An unknown type gives OperationValidationException. SingleOrDefault would also throw if
		// two default categories shared a type.
		var category = DefaultCategories.Get().SingleOrDefault(c => c.Type == assignment.Category)
			?? throw new OperationValidationException($"Unknown category {assignment.Category}.");

		// A given group key always gives the same hash, so assigning a group again moves its
		// stored document rather than adding one.
		return _categoryDatabase.SaveCategoryGroupAsync(category.Name,
			new CategoryGroupKey(assignment.SchemaTypeName, HashHelper.GetHashAsBase32String(assignment.GroupKey)), cancellationToken);
	}
}
