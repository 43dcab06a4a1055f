/// <summary>
/// Event data carrying a notification's title and message, both starting as empty strings rather
/// than null.
/// </summary>
public class NotificationEventArgs : EventArgs
{
    public string Title
    {
        get;
        set;
    } = string.Empty;

    public string Message
    {
        get;
        set;
    } = string.Empty;
}
