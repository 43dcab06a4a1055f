namespace whereDaBus.Services;

/// <summary>
/// The WHEREDABUS_SERVER setting: when it holds a base URL, that URL takes the place of the
/// scheme and host of each web address the app calls; unset, the addresses stay as written.
/// </summary>
public static class ServerSetting
{
    public static Uri Resolve(string url)
    {
        var server = Environment.GetEnvironmentVariable("WHEREDABUS_SERVER");
        var uri = new Uri(url);
        return string.IsNullOrEmpty(server) ? uri : new Uri(new Uri(server), uri.PathAndQuery);
    }
}
