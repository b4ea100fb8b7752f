namespace WSM.ViewModels.AppStream;

/// <summary>
/// Values for a fleet page header (the _AppStreamHeader partial), including which tab is active.
/// </summary>
public class AppStreamHeaderProperties
{
    public string ActiveTab { get; set; }

    public string FleetName { get; set; }

    public string Account { get; set; }

    public string Region { get; set; }
}
