namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The names under which the other parts of the class call two of its methods.
/// </summary>
public partial class UserService
{
    private Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken) => CanUserBeCreatedAsync(cancellationToken);

    private Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken) => DeleteCustomWorkTimeAsync(userId, cancellationToken);
}
