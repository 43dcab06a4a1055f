/// <summary>
/// Identifies a route by its number, kept as a string that starts empty.
/// </summary>
public class Route
{
    public string RouteNumber
    {
        get;
        set;
    } = string.Empty;
}
