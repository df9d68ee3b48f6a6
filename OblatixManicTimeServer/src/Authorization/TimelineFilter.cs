namespace Oblatix.ManicTime.Server.Authorization;

/// <summary>
/// The users whose timelines a report covers: those the caller may see, narrowed to the chosen
/// team and users.
/// </summary>
public record TimelineFilter(IReadOnlySet<int> UserIds);
