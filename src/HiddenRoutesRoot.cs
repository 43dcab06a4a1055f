/// <summary>
/// Holds a list of routes that starts empty rather than null, so callers can add to it directly.
/// </summary>
public class HiddenRoutesRoot
{
    public List<Route> Routes
    {
        get;
        set;
    } = [];
}
