using WSM.ViewModels.Workspaces;

namespace WSM.Helpers;

/// <summary>
/// What WorkspaceDetailsViewModelService.BuildAsync gives: either the built model, or NotFound when
/// no workspace has the id (Model is then null).
/// </summary>
public class WorkspaceDetailsViewModelResult
{
    public bool NotFound { get; private set; }

    public ViewWorkspaceDetailsViewModel Model { get; private set; }

    public static WorkspaceDetailsViewModelResult NotFoundResult()
    {
        return new WorkspaceDetailsViewModelResult { NotFound = true };
    }

    public static WorkspaceDetailsViewModelResult Success(ViewWorkspaceDetailsViewModel model)
    {
        return new WorkspaceDetailsViewModelResult { Model = model };
    }
}
