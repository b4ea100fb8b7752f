/*
 * Carries database setup state to the view: configuration flags, current status and settings, and
 * the old and new database names.
 */
using WSM.Configuration;

namespace WSM.ViewModels.Setup;

public class DatabaseViewModel
{
    public bool IsEnviromentalVariableConfigured { get; set; }

    public bool PortalConfigured { get; set; }

    public bool OldVersionConfigExists { get; set; }

    public DatabaseStatus DatabaseStatus { get; set; }

    public DatabaseSettings DatabaseSettings { get; set; }

    public string OldDatabaseName { get; set; }

    public string NewDatabaseName { get; set; }
}
