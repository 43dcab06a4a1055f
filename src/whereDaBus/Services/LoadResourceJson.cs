namespace whereDaBus.Services;

/// <summary>
/// Reads the stop list: the downloaded update when one has been stored, else the list bundled
/// with the app.
/// </summary>
public class LoadResourceJson
{
    const string BundledStopList = "whereDaBus.stops.json";
    readonly App? app = Application.Current as App;

    /// <summary>
    /// Returns the stop list JSON, {"stops":[ ... ]}, or null when there is none.
    /// </summary>
    public string? LoadResourceJsonFile()
    {
        if (!string.IsNullOrEmpty(app?.DownloadedStopLocations))
        {
            return app.DownloadedStopLocations;
        }
        using var stream = typeof(LoadResourceJson).Assembly.GetManifestResourceStream(BundledStopList);
        if (stream == null)
        {
            return null;
        }
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
