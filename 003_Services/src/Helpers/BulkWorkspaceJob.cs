/*
 * Runs one workspace operation from a bulk request against a single DirectoryWorkspaceId, choosing
 * the operation by the integer SelectedAction. Codes 0 to 11 go to the lifecycle service and 12
 * goes to the tagging service, both reached through the injected factory. Some actions also pass
 * the username, bundle, type, date or tag fields. Each call is awaited, so an exception from a
 * service surfaces from ExecuteAsync.
 */
using Models.Dto;
using Services.AmazonWsm;
using System;
using System.Threading.Tasks;

namespace Services.Helpers
{
    public class BulkWorkspaceJob
    {
        private readonly IAmazonServiceFactory _amazonServiceFactory;

        public BulkWorkspaceJob(IAmazonServiceFactory amazonServiceFactory)
        {
            _amazonServiceFactory = amazonServiceFactory;
        }

        /// <summary>
        /// A null attributes argument fails at the switch. Any code outside 0 to 12 throws
        /// ArgumentOutOfRangeException without calling any service.
        /// </summary>
        public async Task ExecuteAsync(BulkWorkspaceJobAttributes attributes)
        {
            // These numeric codes are the contract with whatever fills BulkWorkspaceJobAttributes,
            // so renumbering a case changes what already-built requests do. For example,
            // SelectedAction 4 reboots the workspace and 5 rebuilds that same workspace id.
            switch (attributes.SelectedAction)
            {
                // Actions 2, 3, 7, 8, 9, 10 and 11 also pass Username. Actions 0, 1, 4, 5 and 6
                // use only the workspace id.
                case 0:
                    await _amazonServiceFactory.AmazonWorkspaceLifecycleService.StopWorkspace(attributes.DirectoryWorkspaceId);
                    break;
                case 1:
                    await _amazonServiceFactory.AmazonWorkspaceLifecycleService.StartWorkspace(attributes.DirectoryWorkspaceId);
                    break;
                case 2:
                    await _amazonServiceFactory.AmazonWorkspaceLifecycleService.AutoStop(attributes.DirectoryWorkspaceId, attributes.Username);
                    break;
                case 3:
                    await _amazonServiceFactory.AmazonWorkspaceLifecycleService.AlwaysOn(attributes.DirectoryWorkspaceId, attributes.Username);
                    break;
                case 4:
                    await _amazonServiceFactory.AmazonWorkspaceLifecycleService.RebootWorkspace(attributes.DirectoryWorkspaceId);
                    break;
                case 5:
                    await _amazonServiceFactory.AmazonWorkspaceLifecycleService.RebuildWorkspace(attributes.DirectoryWorkspaceId);
                    break;
                case 6:
                    await _amazonServiceFactory.AmazonWorkspaceLifecycleService.RestoreWorkspace(attributes.DirectoryWorkspaceId);
                    break;
                case 7:
                    await _amazonServiceFactory.AmazonWorkspaceLifecycleService.TerminateWorkspace(attributes.DirectoryWorkspaceId, attributes.Username);
                    break;
                case 8:
                    await _amazonServiceFactory.AmazonWorkspaceLifecycleService.MigrateWorkspace(
                        attributes.DirectoryWorkspaceId, attributes.NewBundle, attributes.Username);
                    break;
                case 9:
                    await _amazonServiceFactory.AmazonWorkspaceLifecycleService.ChangeWorkSpaceType(
                        attributes.DirectoryWorkspaceId, attributes.Type, attributes.Username);
                    break;
                case 10:
                    await _amazonServiceFactory.AmazonWorkspaceLifecycleService.ChangeWorkSpaceProtocol(
                        attributes.DirectoryWorkspaceId, attributes.Username);
                    break;
                case 11:
                    // TerminationDate is optional on the attributes, so this action checks it
                    // first and throws before the lifecycle service is ever called.
                    if (!attributes.TerminationDate.HasValue)
                    {
                        throw new ArgumentException("A termination date is required.", nameof(attributes.TerminationDate));
                    }

                    await _amazonServiceFactory.AmazonWorkspaceLifecycleService.ScheduleTerminate(
                        attributes.DirectoryWorkspaceId, attributes.Username, attributes.TerminationDate.Value);
                    break;
                case 12:
                    // Tagging is the only action served by the tagging service; NewKey and
                    // NewValue are passed through unchanged.
                    await _amazonServiceFactory.AmazonWorkspaceTaggingService.AddBulkTag(
                        attributes.DirectoryWorkspaceId, attributes.NewKey, attributes.NewValue);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(attributes.SelectedAction), attributes.SelectedAction,
                        "Unsupported bulk workspace action.");
            }
        }
    }
}
