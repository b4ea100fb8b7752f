/*
 * Declares a cancellable investigation that turns a WorkSpace advisor request, for a given account
 * and region, into an advisor result.
 */
using Models.WorkspaceAdvisor;
using Models.WorkspaceAdvisor.Llm;

namespace Services.Interfaces;

public interface IWorkSpaceAdvisorService {
    Task<WorkSpaceAdvisorResult> InvestigateAsync(
        WorkSpaceAdvisorRequest request,
        string                  account,
        string                  region,
        CancellationToken       cancellationToken = default);
}
