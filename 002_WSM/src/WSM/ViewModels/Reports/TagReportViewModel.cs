/*
 * The tag names and the workspaces with their tags, for the tag report.
 */
using Models.Dto;

namespace WSM.ViewModels.Reports;

public class TagReportViewModel
{
    public List<string> TagNames { get; set; }

    public List<WorkspaceWithTags> Workspaces { get; set; }
}
