// Stand-in for iOS's AppTrackingTransparency framework: the status is "not determined" until the
// app asks; a request shows the system alert through AskUser, which the stand-in phone sets, and
// answers with UserAnswer, the user's choice there (denied when no phone asks).
namespace AppTrackingTransparency;

public enum ATTrackingManagerAuthorizationStatus { NotDetermined, Restricted, Denied, Authorized }

public static class ATTrackingManager
{
    public static ATTrackingManagerAuthorizationStatus TrackingAuthorizationStatus { get; set; }

    public static ATTrackingManagerAuthorizationStatus UserAnswer { get; set; } = ATTrackingManagerAuthorizationStatus.Denied;

    /// <summary>
    /// The system alert on the phone; it sets UserAnswer from the user's choice.
    /// </summary>
    public static Func<Task>? AskUser { get; set; }

    public static async void RequestTrackingAuthorization(Action<ATTrackingManagerAuthorizationStatus> completion)
    {
        if (TrackingAuthorizationStatus == ATTrackingManagerAuthorizationStatus.NotDetermined)
        {
            if (AskUser != null) await AskUser();
            TrackingAuthorizationStatus = UserAnswer;
        }
        completion(TrackingAuthorizationStatus);
    }
}
