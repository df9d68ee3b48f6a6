/*
 * Wraps another file provider and replaces only an existing index.html with an IndexFileInfo that
 * is given the current request's path base plus a trailing slash. Every other file lookup,
 * directory listing and change watch goes straight to the inner provider.
 */
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using Oblatix.ManicTime.Server.Plugins;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Serves the web root, with index.html rewritten to the base href of the request's path base.
/// </summary>
public class IndexFileProvider : IFileProvider
{
	private readonly IFileProvider _inner;
	private readonly IHttpContextAccessor _httpContextAccessor;

	public IndexFileProvider(IFileProvider inner, IHttpContextAccessor httpContextAccessor)
	{
		_inner = inner;
		_httpContextAccessor = httpContextAccessor;
	}

	public IFileInfo GetFileInfo(string subpath)
	{
		var fileInfo = _inner.GetFileInfo(subpath);
		// The name test drops leading slashes and ignores case, so "/INDEX.html" is also
		// rewritten; a missing file is returned unchanged.
		if (!fileInfo.Exists || !string.Equals(subpath.TrimStart('/'), "index.html", StringComparison.OrdinalIgnoreCase))
			return fileInfo;
		// With no current request, or an empty path base, the value is just "/"; with path base
		// /mt it is "/mt/".
		return new IndexFileInfo(fileInfo, _httpContextAccessor.HttpContext?.Request.PathBase.Value + "/");
	}

	public IDirectoryContents GetDirectoryContents(string subpath) => _inner.GetDirectoryContents(subpath);

	public IChangeToken Watch(string filter) => _inner.Watch(filter);
}
