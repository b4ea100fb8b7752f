/*
 * Resends a workspace's welcome email and records when a workspace joined Entra or enrolled in
 * Intune. Each method creates and disposes its own database context from the shared factory, so
 * calls share no tracked entities. The resend path finds the workspace, then its directory, and
 * reports any failure as false. The two join methods throw unless exactly one workspace matches
 * the id, and they stamp local time.
 */
using Microsoft.EntityFrameworkCore;
using Models;

namespace Services.AmazonWsm
{
    public partial class AmazonWorkspaceLifecycleService : IAmazonWorkspaceLifecycleService
    {
        public async Task<bool> ResendWelcomeEmail(int directoryWorkSpaceId, string username)
        {
            using var db = _contextFactory.CreateDbContext();

            var workspace = await db.DirectoryWorkspaces
                .FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == directoryWorkSpaceId);

            // A missing workspace or directory returns false without logging, so the caller can't
            // tell a failed lookup from a failed send.
            if (workspace == null)
            {
                return false;
            }

            var directory = await db.Directories.FirstOrDefaultAsync(x => x.DirectoryId == workspace.DirectoryId);
            if (directory == null)
            {
                return false;
            }

            // The email service gets the caller-supplied username together with the directory
            // code. The workspace's stored username appears only in the log.
            var sent = await _amazonWorkspaceCommunicationService.SendWorkSpaceCreated(
                workspace.Email, username, directory.DirectoryCode, workspace.WorkSpId);

            if (sent)
            {
                _loggingService.CreateLog("Resend Welcome Email", $"Welcome email resent to {workspace.Email}",
                    workspace.WorkSpId, workspace.Username, username, LoggingSeverity.Info,
                    "AmazonWorkspaceLifecycleService", "ResendWelcomeEmail");
                return true;
            }

            // A failed send is logged as an error naming the address and workspace id.
            _loggingService.CreateErrorLog($"Send email failed {workspace.Email} for WorkSpace {workspace.WorkSpId}",
                "AmazonWorkspaceLifecycleService", "ResendWelcomeEmail", LoggingSeverity.Error);
            return false;
        }

        public async Task LogEntraJoin(int workspaceid)
        {
            using var db = await _contextFactory.CreateDbContextAsync();

            // SingleAsync throws when no row or more than one row matches.
            var workspace = await db.DirectoryWorkspaces.SingleAsync(x => x.DirectoryWorkspaceId == workspaceid);

            _loggingService.CreateLog("LogEntra Join", $"{workspace.WorkSpId} {workspace.Username}", workspace.WorkSpId, workspace.Username, "System", LoggingSeverity.Info);

            // DateTime.Now is server local time, not UTC. The tracked change is stored by
            // SaveChangesAsync.
            workspace.EntraJoin = DateTime.Now;

            await db.SaveChangesAsync();
        }

        public async Task LogIntuneEnrollment(int workspaceid)
        {
            using var db = await _contextFactory.CreateDbContextAsync();
            var workspace = await db.DirectoryWorkspaces.SingleAsync(x => x.DirectoryWorkspaceId == workspaceid);
            _loggingService.CreateLog("LogIntuneEnrollment", $"{workspace.WorkSpId} {workspace.Username}", workspace.WorkSpId, workspace.Username, "System", LoggingSeverity.Info);
            // Same steps as LogEntraJoin, but this sets IntuneEnrollment.
            workspace.IntuneEnrollment = DateTime.Now;
            await db.SaveChangesAsync();
        }
    }
}
