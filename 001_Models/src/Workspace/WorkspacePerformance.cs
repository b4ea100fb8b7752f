namespace Models.Workspace;

public class WorkspacePerformance
{
}
