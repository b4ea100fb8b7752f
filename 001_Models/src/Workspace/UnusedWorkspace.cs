namespace Models.Workspace;

public class UnusedWorkspace
{
}
