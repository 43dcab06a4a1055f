using Microsoft.Maui.Devices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace whereDaBus.Tests;

/// <summary>
/// Runs a test script on a new stand-in phone, with the app from MauiProgram and the stand-in
/// server on 127.0.0.1.
/// </summary>
public static class OnPhone
{
    public static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
    public static readonly FeedServer Server = new(Data);

    /// <summary>
    /// Starts the app once the preferences given are stored, then runs the script.
    /// </summary>
    public static void Run(Func<PhoneHost, Screen, Task> script, (string Key, object Value)[]? prefs = null,
        DevicePlatform? platform = null, string? dataDir = null, string? server = null)
    {
        Environment.SetEnvironmentVariable("WHEREDABUS_SERVER", server ?? Server.BaseUrl);
        var phone = new PhoneHost(dataDir ?? Directory.CreateTempSubdirectory("phone").FullName, platform ?? DevicePlatform.Android);
        foreach (var (key, value) in prefs ?? []) phone.Preferences.Set(key, value);
        phone.Run(whereDaBus.MauiProgram.CreateMauiApp, () => script(phone, new Screen(phone)));
        Assert.Empty(phone.Loop.Errors);
    }

    /// <summary>
    /// Saved stops as My Stops stores them: (number, name, position, am/pm).
    /// </summary>
    public static (string, object) Saved(params (string Number, string Name, int Position)[] stops) =>
        ("mySavedStopsAsString", Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            Stops = stops.Select(s => new { StopNumber = s.Number, StopName = s.Name, Lat = "", Lon = "", CustomName = "", AmPmBlank = "", s.Position })
        }));

    /// <summary>
    /// Waits until the screen shows the text.
    /// </summary>
    public static async Task<string> Shows(this Screen screen, string text, int timeoutMs = 10000)
    {
        try
        {
            await PhoneHost.Until(() => screen.Text().Contains(text), timeoutMs);
        }
        catch (TimeoutException)
        {
            Assert.Fail($"the screen never showed '{text}':\n{screen.Text()}");
        }
        return screen.Text();
    }

    /// <summary>
    /// Waits for an alert holding the text, then answers it with the button.
    /// </summary>
    public static async Task<string> Answer(this PhoneHost phone, string text, string button)
    {
        await PhoneHost.Until(() => phone.Pending.Count > 0 || phone.Loop.Errors.Count > 0);
        Assert.Empty(phone.Loop.Errors);
        var dialog = phone.Pending[0].ToString();
        Assert.Contains(text, dialog);
        phone.Answer(button);
        await Task.Delay(100);   // the app acts on the answer
        return dialog;
    }

    /// <summary>
    /// A server on 127.0.0.1 that answers every request with the body, for feed answers that the
    /// stand-in server never gives; it runs until the tests end.
    /// </summary>
    public static string Answering(string body)
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((System.Net.IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new System.Net.HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        return url;
    }

    /// <summary>
    /// A copy of the stand-in server's data with one file replaced, served by a second server.
    /// </summary>
    public static FeedServer ServerWith(string file, string json)
    {
        var dir = Directory.CreateTempSubdirectory("server").FullName;
        foreach (var f in Directory.GetFiles(Data)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        File.WriteAllText(Path.Combine(dir, file), json);
        return new FeedServer(dir);
    }
}
