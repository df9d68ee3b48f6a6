/*
 * Holds a license key, a quantity and a license name set once in the constructor, and exposes the
 * key through the System.ComponentModel License override; Dispose does nothing because nothing is
 * held that needs releasing.
 */
using System.ComponentModel;

internal class KeyedLicense : License
{
   private readonly string _licenseKey;
   private readonly int _quantity;
   private readonly string _licenseName;

   public KeyedLicense(string licenseKey, int quantity, string licenseName)
   {
      _licenseKey = licenseKey;
      _quantity = quantity;
      _licenseName = licenseName;
   }

   public override string LicenseKey => _licenseKey;

   public int Quantity => _quantity;

   public string LicenseName => _licenseName;

   public override void Dispose()
   {
   }
}
