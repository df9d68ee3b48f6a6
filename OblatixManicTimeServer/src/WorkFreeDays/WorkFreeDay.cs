namespace Oblatix.ManicTime.Server.WorkFreeDays;

/// <summary>
/// A public holiday of the organisation, as admins list it in the general settings.
/// </summary>
public record WorkFreeDay(DateOnly Date, string Name);
