// Stand-in for iOS's AppTrackingTransparency framework: the status is "not determined" until the
// app asks; a request answers with UserAnswer, the choice the stand-in phone makes (denied unless
// it says otherwise).
namespace AppTrackingTransparency;

public enum ATTrackingManagerAuthorizationStatus { NotDetermined, Restricted, Denied, Authorized }

public static class ATTrackingManager
{
    public static ATTrackingManagerAuthorizationStatus TrackingAuthorizationStatus { get; set; }

    public static ATTrackingManagerAuthorizationStatus UserAnswer { get; set; } = ATTrackingManagerAuthorizationStatus.Denied;

    public static void RequestTrackingAuthorization(Action<ATTrackingManagerAuthorizationStatus> completion)
    {
        if (TrackingAuthorizationStatus == ATTrackingManagerAuthorizationStatus.NotDetermined)
        {
            TrackingAuthorizationStatus = UserAnswer;
        }
        completion(TrackingAuthorizationStatus);
    }
}
