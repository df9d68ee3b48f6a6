namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The names under which the other pieces call two of the methods.
/// </summary>
public partial class UserService
{
    private Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken) => CanUserBeCreatedAsync(cancellationToken);

    private Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken) => DeleteCustomWorkTimeAsync(userId, cancellationToken);
}
