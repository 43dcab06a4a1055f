/// <summary>
/// Settings data with one nullable version string that stays null until assigned.
/// </summary>
public class UserSettingsModel
{
    #region Properties

    public string? Version
    {
        get;
        set;
    }

    #endregion
}
