namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// A database kept as documents. Configure creates its document store; the storage startup service
/// calls it once, before the web host starts and before anything reads or writes.
/// </summary>
public interface IDocumentDatabase
{
	void Configure();
}
