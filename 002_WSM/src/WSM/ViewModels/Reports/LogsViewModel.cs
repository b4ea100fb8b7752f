
/*
 * Holds log report filters (search text, severity, date range, user and event type) and the user
 * and event type lists offered for picking them. LogType is nullable, so severity can be left
 * unset.
 */
namespace WSM.ViewModels.Reports;

public class LogsViewModel
{
    public string Search { get; set; }

    public LoggingSeverity? LogType { get; set; }

    public DateTime FromDate { get; set; }

    public DateTime ToDate { get; set; }

    public string Username { get; set; }

    public string EventType { get; set; }

    public List<string> EventTypes { get; set; }

    public List<string> Users { get; set; }
}
