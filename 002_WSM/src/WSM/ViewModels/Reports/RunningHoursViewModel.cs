/*
 * Holds the DirectoryWorkspace rows that the running-hours report shows.
 */
using Models;

namespace WSM.ViewModels.Reports;

public class RunningHoursViewModel
{
    public List<DirectoryWorkspace> Workspaces { get; set; }
}
