/*
 * Reports and requests iOS app-tracking consent, mapping ATT authorization states onto MAUI's
 * PermissionStatus.
 */
using AppTrackingTransparency;
using whereDaBus.Interfaces;

namespace whereDaBus.Platforms.iOS;

/// <summary>
/// The iOS tracking consent, over ATTrackingManager.
/// </summary>
public class AppTrackingTransparencyService : IAppTrackingTransparencyService
{
    /// <summary>
    /// Reads the current state synchronously and wraps it in an already completed task.
    /// </summary>
    public Task<PermissionStatus> CheckStatusAsync() =>
        Task.FromResult(ToPermissionStatus(ATTrackingManager.TrackingAuthorizationStatus));

    public Task RequestAsync(Action<PermissionStatus> completionAction)
    {
        // The returned task completes at once; the user's answer arrives later through
        // completionAction, not through the task.
        ATTrackingManager.RequestTrackingAuthorization(status => completionAction(ToPermissionStatus(status)));
        return Task.CompletedTask;
    }

    /// <summary>
    /// NotDetermined and any other unlisted state map to Unknown.
    /// </summary>
    static PermissionStatus ToPermissionStatus(ATTrackingManagerAuthorizationStatus status) => status switch
    {
        ATTrackingManagerAuthorizationStatus.Authorized => PermissionStatus.Granted,
        ATTrackingManagerAuthorizationStatus.Denied => PermissionStatus.Denied,
        ATTrackingManagerAuthorizationStatus.Restricted => PermissionStatus.Restricted,
        _ => PermissionStatus.Unknown
    };
}
