/*
 * Carries the outcome of a license check: an error message when the check fails, or an upgrade
 * expiration date and a quantity when it succeeds.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
   public class LicenseCheckResult
   {
      /// <summary>
      /// These shared instances are reused by every caller. Null leaves all fields null, and the
      /// other two set only the message.
      /// </summary>
      public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
      public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);
      public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);

      public string? ErrorMessage { get; }
      public DateTime? FreeUpgradeExpirationDate { get; }
      public int? Quantity { get; }

      public LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
      {
         ErrorMessage = errorMessage;
         FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
         Quantity = quantity;
      }
   }
}
