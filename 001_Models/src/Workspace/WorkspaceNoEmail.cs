namespace Models.Workspace;

public class WorkspaceNoEmail
{
}
