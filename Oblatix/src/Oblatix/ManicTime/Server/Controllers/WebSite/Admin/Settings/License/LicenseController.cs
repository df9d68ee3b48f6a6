/*
 * Serves the admin license settings under ui-api/license. Get reports the stored license, Check
 * validates a name and key without saving them, and Post stores a license or switches back to
 * trial. Each action first reads the current request's authorization token. When the caller lacks
 * EditSettings, Get answers null and Check answers LicenseCheckResult.Null instead of failing.
 * Reading goes through LicenseReader, checking through LicenseDataProvider and saving through
 * GlobalLicenseSaver.
 */
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
   [Route("ui-api/license")]
   public class LicenseController : Controller
   {
      private readonly LicenseDataProvider _licenseDataProvider;
      private readonly LicenseReader _licenseReader;
      private readonly GlobalLicenseSaver _licenseWriter;
      private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

      /// <summary>
      /// The three license collaborators are resolved with GetRequiredService, so construction
      /// throws if any of them is not registered.
      /// </summary>
      public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
      {
         _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
         _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
         _licenseWriter = serviceProvider.GetRequiredService<GlobalLicenseSaver>();
         _authorizationTokenAccessor = authorizationTokenAccessor;
      }

      [Authorize]
      [HttpGet]
      public LicenseViewModel? Get()
      {
         var authorizationToken = _authorizationTokenAccessor.Token;

         if (!authorizationToken.IsAuthorized(Operation.EditSettings))
         {
            return null;
         }

         var license = _licenseReader.ReadLicense();

         if (license == null)
         {
            return null;
         }

         // A Kind equal to its default value is reported as a trial with only the quantity.
         // Otherwise Start and End of the info are returned as the license name and key.
         if (license.Info.Kind == default)
         {
            return new LicenseViewModel
            {
               LicenseType = "trial",
               Quantity = license.Limit.Count
            };
         }

         // The date-only upgrade limit becomes a DateTime at midnight at the start of that day,
         // and it stays null when there is no date.
         return new LicenseViewModel
         {
            LicenseType = "license",
            LicenseName = license.Info.Start,
            LicenseKey = license.Info.End,
            FreeUpgradeExpirationDate = license.Limit.Date?.ToDateTime(TimeOnly.MinValue),
            Quantity = license.Limit.Count
         };
      }

      [Authorize]
      [HttpGet("check")]
      public LicenseCheckResult Check(string? licenseName, string? licenseKey)
      {
         var authorizationToken = _authorizationTokenAccessor.Token;

         if (!authorizationToken.IsAuthorized(Operation.EditSettings))
         {
            return LicenseCheckResult.Null;
         }

         // Name and key are trimmed before lookup, so whitespace around a pasted key does not
         // cause a mismatch; null values pass through as null.
         var limit = _licenseDataProvider.GetLicenseLimitForFree(licenseName?.Trim(), licenseKey?.Trim());

         // A null limit means the name and key pair was not recognised.
         if (limit == null)
         {
            return LicenseCheckResult.InvalidLicenseKey;
         }

         // A limit with Enabled set is reported as Expired. Otherwise the result carries the
         // upgrade date at midnight and the count, with no error message.
         if (limit.Enabled)
         {
            return LicenseCheckResult.Expired;
         }

         return new LicenseCheckResult(null, limit.Date?.ToDateTime(TimeOnly.MinValue), limit.Count);
      }

      [Authorize]
      [HttpPost]
      public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
      {
         var authorizationToken = _authorizationTokenAccessor.Token;

         // A token authorized for ModifyNotAllowed turns the post into a silent no-op. This is
         // checked before EditSettings, so such callers get no error.
         if (authorizationToken.IsAuthorized(Operation.ModifyNotAllowed))
         {
            return;
         }

         // Here the EditSettings check is an assertion, not the early return used by Get and
         // Check.
         authorizationToken.AssertAuthorized(Operation.EditSettings);

         ValueRange license;

         // Only the exact lowercase values "license" and "trial" are acted on; any other type,
         // including null, returns without saving. Trial stores ValueRange.Empty.
         switch (viewModel.LicenseType)
         {
            case "license":
               license = ValueRange.Create(viewModel.LicenseName, viewModel.LicenseKey);
               break;
            case "trial":
               license = ValueRange.Empty;
               break;
            default:
               return;
         }

         await _licenseWriter.SaveLicenseAsync(license, cancellationToken);
      }
   }

   public class LicensePostViewModel
   {
      public string? LicenseType { get; set; }
      public string? LicenseName { get; set; }
      public string? LicenseKey { get; set; }
   }

   public class LicenseViewModel
   {
      public string? LicenseType { get; set; }
      public string? LicenseName { get; set; }
      public string? LicenseKey { get; set; }
      public DateTime? FreeUpgradeExpirationDate { get; set; }
      public int? Quantity { get; set; }
   }
}
