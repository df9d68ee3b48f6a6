using System.ComponentModel.DataAnnotations;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The settings file trackers are deployed with (ManicTimeTrackerSettings.json).
/// </summary>
public class DeploymentFileDto
{
	public ClientSettingsPathsDto? Paths { get; set; }
	public ClientSettingsServerDto? Server { get; set; }
	/// <summary>
	/// "forbid": the tracker's user may not override these settings.
	/// </summary>
	public string? _override { get; set; }
}

public class ClientSettingsPathsDto
{
	public string? DataDir { get; set; }
}

public class ClientSettingsServerDto
{
	public string? Url { get; set; }
	public string? Username { get; set; }
	public string? Password { get; set; }
	public string? AccessToken { get; set; }
}

public static class DeploymentFileDtoExtensions
{
	private const string DeploymentContentKey = "DeploymentContent";

	public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot)
	{
		return snapshot.Get<DeploymentFileDto>(DeploymentContentKey);
	}

	public static void SetDeploymentContent(this IGlobalAppSettingsUpdater updater, DeploymentFileDto file)
	{
		updater.Set(DeploymentContentKey, file);
	}

	/// <summary>
	/// Checks a deployment file when there is one: its server url must be an absolute http(s) url,
	/// else ValidationException. exceptUnauthorizedForModifyFile: the file is only shown, so a
	/// faulty stored file is let through for the administrator to correct.
	/// </summary>
	public static void SucceedIfNonNull(this DeploymentFileDto? file, bool exceptUnauthorizedForModifyFile = false)
	{
		var url = file?.Server?.Url;
		if (exceptUnauthorizedForModifyFile || url == null)
			return;
		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
			throw new ValidationException($"The server url '{url}' is not an http or https url.");
	}
}
