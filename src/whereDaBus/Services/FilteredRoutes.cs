/*
 * Keeps the hidden-route list as JSON in App.MyHiddenRoutes: each call loads and deserializes it
 * afresh, and each change writes the whole list back.
 */
using Newtonsoft.Json;

namespace whereDaBus.Services;

/// <summary>
/// The routes hidden from the arrivals list, kept in App.MyHiddenRoutes as HiddenRoutesRoot JSON.
/// </summary>
public class FilteredRoutes
{
    readonly App? app = Application.Current as App;

    public List<string> GetHiddenRoutes() => Load().Routes.Select(r => r.RouteNumber).ToList();

    public void AddHiddenStop(string route)
    {
        var root = Load();
        // An exact, case-sensitive match skips the add, so adding a route twice stores it once.
        if (!root.Routes.Any(r => r.RouteNumber.Equals(route)))
        {
            root.Routes.Add(new Route { RouteNumber = route });
            Save(root);
        }
    }

    public bool AnyHiddenRoutes() => Load().Routes.Count > 0;

    /// <summary>
    /// One route a line.
    /// </summary>
    public string HiddenRoutesAsString() => string.Join("\n", GetHiddenRoutes());

    public void ClearAllHiddenRoutes() => Save(new HiddenRoutesRoot());

    HiddenRoutesRoot Load()
    {
        var json = app?.MyHiddenRoutes;
        // An empty setting, or JSON that deserializes to null, yields an empty list rather than
        // null.
        return string.IsNullOrEmpty(json) ? new HiddenRoutesRoot() : JsonConvert.DeserializeObject<HiddenRoutesRoot>(json) ?? new HiddenRoutesRoot();
    }

    void Save(HiddenRoutesRoot root)
    {
        // Without a current App, changes are dropped without an error.
        if (app != null)
        {
            app.MyHiddenRoutes = JsonConvert.SerializeObject(root);
        }
    }
}
