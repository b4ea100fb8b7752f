/*
 * Records Entra ID join and Intune enrollment events in workspace history for a directory
 * workspace, given its database id. Each method opens its own context from the factory, finds the
 * row, and passes its WorkSpId and Username to the report service. Any exception is written as a
 * medium-severity WSM error log rather than thrown. Neither method awaits anything, so its work
 * finishes before the returned task reaches the caller.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Enums;
using System.Text.Json;

namespace Services.AmazonWsm
{
    public partial class AmazonWorkspaceLifecycleService : IAmazonWorkspaceLifecycleService
    {
        #region Entra Event Loggers

        /// <summary>
        /// Takes the DirectoryWorkspaces key, not the WorkSpId; if no row matches, nothing is
        /// recorded and no error is logged.
        /// </summary>
        private async Task LogEntraJoin(int workspaceid)
        {
            try
            {
                // A new context for each call, disposed when the method ends, so this lookup
                // shares no tracked entities with other work.
                using var context = _contextFactory.CreateDbContext();
                var workspace = context.DirectoryWorkspaces.Find(workspaceid);
                if (workspace != null)
                {
                    _reportService.LogCreation(workspace.WorkSpId, workspace.Username, WorkspaceHistoryAction.EntraIDJoin);
                }
            }
            catch (Exception ex)
            {
                // Failures from creating the context, the lookup or the report call all end here,
                // so callers never see them.
                _loggingService.CreateErrorLog($"WorkSpace Entra Join Log Failed ({workspaceid}) ", nameof(AmazonWorkspaceLifecycleService), nameof(LogEntraJoin), LoggingSeverity.Medium, ex, LogSource.WSM);
            }
        }

        /// <summary>
        /// Works the same way as LogEntraJoin but records the IntuneEnroll action.
        /// </summary>
        private async Task LogIntuneEnrollment(int workspaceid)
        {
            try
            {
                using var context = _contextFactory.CreateDbContext();
                var workspace = context.DirectoryWorkspaces.Find(workspaceid);
                if (workspace != null)
                {
                    _reportService.LogCreation(workspace.WorkSpId, workspace.Username, WorkspaceHistoryAction.IntuneEnroll);
                }
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog($"WorkSpace Intune Enrollment LogFailed ({workspaceid}) ", nameof(AmazonWorkspaceLifecycleService), nameof(LogIntuneEnrollment), LoggingSeverity.Medium, ex, LogSource.WSM);
            }
        }

        #endregion
    }
}
