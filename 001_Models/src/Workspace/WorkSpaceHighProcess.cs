namespace Models.Workspace;

public class WorkSpaceHighProcess
{
}
