/*
 * Deploys an account's post-provisioning profile to one SSM-managed instance. It loads the
 * profile's packages in sort order, records a deployment run, then sends one SSM install command
 * per enabled package and records each returned command id. All rows go through a single context
 * created per call, so each save persists whatever run and command changes have been added so far.
 * Failures before the run row exists return a failure result without writing anything; failures
 * afterwards mark the run Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.SimpleSystemsManagement;
using Amazon.SimpleSystemsManagement.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;

namespace Services
{
    public class PostProvisioningDeploymentService : IPostProvisioningDeploymentService
    {
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        private readonly IAmazonSimpleSystemsManagement _ssm;

        // Must match the SSM document name
        private const string InstallDocName = "WSM-InstallApp-FromS3";

        public PostProvisioningDeploymentService(
            IDbContextFactory<WsmContext> contextFactory,
            IAmazonSimpleSystemsManagement ssm)
        {
            _contextFactory = contextFactory;
            _ssm = ssm;
        }

        public async Task<ServiceResult<DeployProfileResult>> DeployProfileToManagedNodeAsync(
        string accountId,
        DeployProfileRequest request,
        CancellationToken ct = default)
        {
            // The id is only checked for blank here; it is trimmed when stored, so " i-abc " is
            // recorded and targeted as "i-abc".
            if (string.IsNullOrWhiteSpace(request.ManagedInstanceId))
                return ServiceResult<DeployProfileResult>.Fail("ManagedInstanceId is required.");

            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

            // Filtering on both AccountId and Id means a profile belonging to another account
            // yields "Profile not found." Packages are projected in SortOrder, which is the order
            // their commands are sent.
            var profile = await ctx.PostProvisioningProfiles
                .AsNoTracking()
                .Where(x => x.AccountId == accountId && x.Id == request.ProfileId)
                .Select(x => new
                {
                    x.Id,
                    x.Name,
                    Packages = x.ProfilePackages
                        .OrderBy(pp => pp.SortOrder)
                        .Select(pp => pp.Package)
                        .ToList()
                })
                .FirstOrDefaultAsync(ct);

            if (profile == null)
                return ServiceResult<DeployProfileResult>.Fail("Profile not found.");

            // The count includes disabled packages, so a profile whose packages are all disabled
            // passes this check, creates a run and returns Ok with no commands.
            if (profile.Packages.Count == 0)
                return ServiceResult<DeployProfileResult>.Fail("Profile contains no packages.");

            // Create run record
            var now = DateTime.UtcNow;
            var run = new PostProvisioningDeploymentRun
            {
                Id = Guid.NewGuid(),
                AccountId = accountId,
                ProfileId = profile.Id,
                TargetManagedInstanceId = request.ManagedInstanceId.Trim(),
                Status = DeploymentRunStatus.Running,
                CreatedUtc = now,
                UpdatedUtc = now
            };

            ctx.PostProvisioningDeploymentRuns.Add(run);
            // The run is saved before any command is sent, so it exists with status Running even
            // if the first send fails.
            await ctx.SaveChangesAsync(ct);

            var result = new DeployProfileResult
            {
                RunId = run.Id,
                ManagedInstanceId = run.TargetManagedInstanceId
            };

            try
            {
                foreach (var pkg in profile.Packages)
                {
                    // Disabled packages get no command, no command row and no entry in the result.
                    if (!pkg.IsEnabled) continue;

                    var sendReq = new SendCommandRequest
                    {
                        DocumentName = InstallDocName,

                        InstanceIds = new List<string> { run.TargetManagedInstanceId },
                        TimeoutSeconds = 3600,
                        Comment = $"WSM post-provisioning: profile={profile.Name}, package={pkg.Name} {pkg.Version}",
                        Parameters = ToSsmParameters(pkg)
                    };

                    // Commands are sent one at a time. If a later package fails, commands already
                    // sent have been dispatched to the instance.
                    var sendResp = await _ssm.SendCommandAsync(sendReq, ct);
                    var commandId = sendResp.Command?.CommandId;

                    // A missing CommandId is raised as an exception so it takes the same path as
                    // any other send failure.
                    if (string.IsNullOrWhiteSpace(commandId))
                        throw new Exception("SSM SendCommand did not return CommandId.");


                    var cmd = new PostProvisioningDeploymentCommand
                    {
                        Id = Guid.NewGuid(),
                        RunId = run.Id,
                        PackageId = pkg.Id,
                        SsmCommandId = commandId,
                        DocumentName = InstallDocName,
                        CreatedUtc = DateTime.UtcNow
                    };
                    // The command row is only added to the context here. It is written by the save
                    // after the loop, or by the save in the catch block, which also persists rows
                    // added before the failure.
                    ctx.PostProvisioningDeploymentCommands.Add(cmd);

                    result.Commands.Add(new DeployProfileCommandResult
                    {
                        PackageId = pkg.Id,
                        PackageName = $"{pkg.Name} {pkg.Version}",
                        CommandId = commandId
                    });
                }

                run.UpdatedUtc = DateTime.UtcNow;
                // Status stays Running after all commands are dispatched; nothing in this method
                // marks the run as finished.
                run.Status = DeploymentRunStatus.Running;
                await ctx.SaveChangesAsync(ct);

                return ServiceResult<DeployProfileResult>.Ok(result);
            }
            catch (Exception ex)
            {
                // Marking the run Failed and saving turns any exception, including a failed save,
                // into a failure result carrying the exception message.
                run.Status = DeploymentRunStatus.Failed;
                run.UpdatedUtc = DateTime.UtcNow;
                await ctx.SaveChangesAsync(ct);

                return ServiceResult<DeployProfileResult>.Fail($"Deployment failed: {ex.Message}");
            }
        }
        /// <summary>
        /// Builds the SSM document parameters as one single-value list per key. Null SilentArgs and
        /// MsiArgs fall back to "/S" and "/norestart". Null detection fields and the hash become
        /// empty strings, so every key is always sent. Enums are sent as their names through
        /// ToString.
        /// </summary>
        private static Dictionary<string, List<string>> ToSsmParameters(PostProvisioningPackage p)
        {
            // Keep these keys stable: they MUST match the SSM document parameters.
            return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
            {

                ["BucketName"] = new List<string> { p.BucketName },
                ["ObjectKey"] = new List<string> { p.ObjectKey },
                ["InstallerType"] = new List<string> { p.InstallerType.ToString() },


                ["SilentArgs"] = new List<string> { p.SilentArgs ?? "/S" },
                ["MsiArgs"] = new List<string> { p.MsiArgs ?? "/norestart" },

                ["DetectMode"] = new List<string> { p.DetectMode.ToString() },
                ["DetectFilePath"] = new List<string> { p.DetectFilePath ?? "" },
                ["DetectMsiProductCode"] = new List<string> { p.DetectMsiProductCode ?? "" },
                ["DetectRegPath"] = new List<string> { p.DetectRegPath ?? "" },
                ["DetectRegName"] = new List<string> { p.DetectRegName ?? "" },
                ["DetectRegExpected"] = new List<string> { p.DetectRegExpected ?? "" },

                ["ExpectedSha256"] = new List<string> { p.ExpectedSha256 ?? "" },
            };
        }

    }
}
