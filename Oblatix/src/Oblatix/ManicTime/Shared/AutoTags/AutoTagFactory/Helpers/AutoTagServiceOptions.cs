namespace Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory.Helpers;

/// <summary>
/// Options of the auto tag evaluation; the server evaluates with the defaults and sets none.
/// </summary>
public class AutoTagServiceOptions
{
}
