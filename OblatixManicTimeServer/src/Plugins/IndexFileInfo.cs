/*
 * Wraps another file so that reading it yields the same text with the single character after the
 * first `<base href="` replaced by a configured path base. Nothing is cached: each read stream
 * re-reads the original and rewrites it.
 */
using System.Text;
using Microsoft.Extensions.FileProviders;

namespace Oblatix.ManicTime.Server.Plugins;

public class IndexFileInfo : IFileInfo
{
	private readonly string _pathBase;
	public IFileInfo OriginalFileInfo { get; }
	public bool Exists => true;
	public long Length { get; }
	public string? PhysicalPath => null;

	public string Name => OriginalFileInfo.Name;

	public DateTimeOffset LastModified { get; }
	public bool IsDirectory => false;

	public IndexFileInfo(IFileInfo originalFileInfo, string pathBase)
	{
		_pathBase = pathBase;
		OriginalFileInfo = originalFileInfo;
		// The length is derived as one character removed and the path base added, e.g. 500 +
		// "/app/" (5) - 1 = 504.
		Length = originalFileInfo.Length + pathBase.Length - 1;
		LastModified = DateTimeOffset.Now;
	}

	public Stream CreateReadStream()
	{
		return new MemoryStream(Encoding.UTF8.GetBytes(UpdatePathBase(ReadOriginalFileContent())));
	}

	private string ReadOriginalFileContent()
	{
		using (Stream stream = OriginalFileInfo.CreateReadStream())
		{
			using (StreamReader reader = new(stream))
			{
				return reader.ReadToEnd();
			}
		}
	}

	private string UpdatePathBase(string fileContent)
	{
		// Expects the marker in the content; the index points just past its opening quote, so
		// `<base href="/">` becomes `<base href="/app/">`.
		int pathBaseIndex = fileContent.IndexOf("<base href=\"", StringComparison.Ordinal) + "<base href=\"".Length;
		return fileContent.Remove(pathBaseIndex, 1).Insert(pathBaseIndex, _pathBase);
	}
}
