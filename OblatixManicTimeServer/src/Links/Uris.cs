/*
 * Builds the relative API links for a timeline's activities, and registers that builder in Autofac
 * as one shared instance.
 */
using System.Globalization;
using Autofac;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Links;

/// <summary>The links the API hands to clients, relative to the server's base address.</summary>
public interface IUris
{
	string Activities(string timelineKey);

	string UpdatedActivities(string timelineKey, DateTime fromTime, DateTime toTime, RandomSequence updatedAfter);
}

public class Uris : IUris
{
	/// <summary>
	/// The key is escaped, so a slash or question mark in it cannot change the path.
	/// </summary>
	public string Activities(string timelineKey) => "api/timelines/" + Uri.EscapeDataString(timelineKey) + "/activities";

	public string UpdatedActivities(string timelineKey, DateTime fromTime, DateTime toTime, RandomSequence updatedAfter)
	{
		return Activities(timelineKey) + "?fromTime=" + Format(fromTime) + "&toTime=" + Format(toTime) + "&updatedAfterTimestamp=" + Uri.EscapeDataString(updatedAfter.Format());
	}

	/// <summary>
	/// The invariant culture keeps digits and separators fixed whatever the server locale is; the
	/// time's Kind and offset are not written.
	/// </summary>
	private static string Format(DateTime time) => Uri.EscapeDataString(time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
}

public class LinksModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<Uris>().As<IUris>().SingleInstance();
	}
}
