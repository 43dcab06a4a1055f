using Newtonsoft.Json;
using whereDaBus.Models;

namespace whereDaBus.Services;

/// <summary>
/// Checks the stop-data server for a newer stop list and stores it.
/// </summary>
public class UpdateStopData
{
    const string StopDataServer = "https://data.busapp.example/stopdata/";
    readonly App? app = Application.Current as App;
    readonly HttpClient _client = new();
    string _serverVersion = string.Empty;

    /// <summary>
    /// True when the server's stop-data version differs from the stored one; false when the
    /// server cannot be reached.
    /// </summary>
    public async Task<bool> DownloadNeeded()
    {
        try
        {
            _serverVersion = (await _client.GetStringAsync(ServerSetting.Resolve(StopDataServer + "version"))).Trim();
        }
        catch (Exception)
        {
            return false;
        }
        return app != null && _serverVersion.Length > 0 && !_serverVersion.Equals(app.StopJsonVersion);
    }

    /// <summary>
    /// Fetches the stop list and stores it, with the server's version, only when it validates as
    /// {"stops":[ ... ]} holding at least one stop.
    /// </summary>
    public async Task<bool> DownloadStopData()
    {
        if (app == null)
        {
            return false;
        }
        try
        {
            var stops = await _client.GetStringAsync(ServerSetting.Resolve(StopDataServer + "stops"));
            var json = app.validationStringStart + stops + app.validationStringEnd;
            var root = JsonConvert.DeserializeObject<StopPinsRootObject>(json);
            if (root?.Stops == null || root.Stops.Count == 0)
            {
                return false;
            }
            app.DownloadedStopLocations = json;
            app.StopJsonVersion = _serverVersion;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
