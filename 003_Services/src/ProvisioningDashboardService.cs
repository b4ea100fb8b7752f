/*
 * Builds a provisioning dashboard from database workspace records joined to their auto-provision
 * profiles, then adds device, Autopilot and app-install state read from Microsoft Graph as raw
 * JSON. GetDashboardAsync and GetWorkspaceAsync each query through a context of their own and pass
 * the resulting view models to EnrichAsync, which runs up to four Graph lookups at once.
 * EnrichWorkspaceAsync finds the managed device by computer name. Only when exactly one device
 * matches and it has an id does it fetch Autopilot and application data. SetOverallStatus then
 * reduces the AWS state, registration and app results to one status, while GetJsonAsync and small
 * JSON helpers handle the Graph traffic.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Models;
using Models.Context;
using Models.Dto.ProvisioningDashboard;
using Services.Entra;
using System.Text.Json;
using System.Globalization;

namespace Services;

public sealed class ProvisioningDashboardService : IProvisioningDashboardService
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory rather than
    /// holding one for the service's lifetime.
    /// </summary>
    private readonly IDbContextFactory<WsmContext> _contextFactory;
    private readonly IGraphAuthProvider _graphAuthProvider;
    private ILoggingService _loggingService;

    public ProvisioningDashboardService(
        IDbContextFactory<WsmContext> contextFactory,
        IGraphAuthProvider graphAuthProvider,
        ILoggingService loggingService)
    {
        _contextFactory = contextFactory;
        _graphAuthProvider = graphAuthProvider;
        _loggingService = loggingService;
    }

    public async Task<ProvisioningDashboardVm> GetDashboardAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Local time is used here and compared directly with CreateDate, so a call at 12:00
            // includes workspaces created at or after 12:00 three days earlier.
            var cutoffDate = DateTime.Now.AddHours(-72);

            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // The inner join drops workspaces whose profile id is null or matches no profile, and
            // the HasValue checks are what make the later .Value reads valid. Trim removes the
            // stray space when one name part is empty, so "Ann" and "" gives "Ann".
            var workspaces = await context.DirectoryWorkspaces
                .AsNoTracking()
                .Join(
                    context.AutoProvision.AsNoTracking(),
                    workspace => workspace.ApProfileId,
                    profile => profile.Id,
                    (workspace, profile) => new { workspace, profile })
                .Where(item =>
                    item.workspace.ApProfileId.HasValue &&
                    item.workspace.CreateDate.HasValue &&
                    item.workspace.CreateDate.Value >= cutoffDate)
                .OrderByDescending(item => item.workspace.CreateDate)
                .Select(item => new ProvisioningWorkspaceVm
                {
                    Id = item.workspace.DirectoryWorkspaceId,
                    ApProfileId = item.workspace.ApProfileId.Value,
                    ProfileName = item.profile.GroupName,
                    WorkSpaceId = item.workspace.WorkSpId,
                    ComputerName = item.workspace.ComputerName,
                    UserName = item.workspace.Username,
                    DisplayName = (item.workspace.GivenName + " " + item.workspace.Surname).Trim(),
                    Account = item.workspace.Account,
                    Region = item.workspace.Region,
                    AwsStatus = item.workspace.State,
                    AwsError = item.workspace.ErrorMessage,
                    CreatedDate = item.workspace.CreateDate!.Value
                })
                .ToListAsync(cancellationToken);

            // Enrichment mutates the listed items in place. Per-workspace Graph failures are
            // absorbed inside it, but a failure to obtain the Graph client reaches the catch
            // below.
            await EnrichAsync(workspaces, cancellationToken);

            return new ProvisioningDashboardVm
            {
                GeneratedAt = DateTime.Now,
                Workspaces = workspaces
            };
        }
        catch (Exception ex)
        {
            // The error is logged as critical and then rethrown with its original stack, so
            // callers still see the failure.
            _loggingService.CreateErrorLog(
                "Error fetching dashboard",
                nameof(ProvisioningDashboardService),
                nameof(GetDashboardAsync),
                LoggingSeverity.Critical,
                ex,
                LogSource.BackEnd);

            throw;
        }
    }

    /// <summary>
    /// Returns null when the id does not exist, has no profile id, or its profile row is missing.
    /// Unlike the dashboard, there is no age cutoff, and a missing create date becomes
    /// DateTime.MinValue.
    /// </summary>
    public async Task<ProvisioningWorkspaceVm?> GetWorkspaceAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var workspace = await context.DirectoryWorkspaces
            .AsNoTracking()
            .Join(
                context.AutoProvision.AsNoTracking(),
                item => item.ApProfileId,
                profile => profile.Id,
                (item, profile) => new { item, profile })
            .Where(item =>
                item.item.DirectoryWorkspaceId == id &&
                item.item.ApProfileId.HasValue)
            .Select(item => new ProvisioningWorkspaceVm
            {
                Id = item.item.DirectoryWorkspaceId,
                ApProfileId = item.item.ApProfileId.Value,
                ProfileName = item.profile.GroupName,
                WorkSpaceId = item.item.WorkSpId,
                ComputerName = item.item.ComputerName,
                UserName = item.item.Username,
                DisplayName = (item.item.GivenName + " " + item.item.Surname).Trim(),
                Account = item.item.Account,
                Region = item.item.Region,
                AwsStatus = item.item.State,
                AwsError = item.item.ErrorMessage,
                CreatedDate = item.item.CreateDate ?? DateTime.MinValue
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (workspace is not null)
        {
            // Wraps the single result in a one-item list so the same concurrent enrichment path is
            // reused.
            await EnrichAsync([workspace], cancellationToken);
        }

        return workspace;
    }

    private async Task EnrichAsync(
        IReadOnlyList<ProvisioningWorkspaceVm> workspaces,
        CancellationToken cancellationToken)
    {
        // An empty list returns before any Graph client is requested.
        if (workspaces.Count == 0) return;

        var client = await _graphAuthProvider.GetClientAsync();
        // Every task starts at once, but only four get past the gate at a time. The semaphore is
        // disposed only after WhenAll has finished, because the await completes inside its scope.
        using var gate = new SemaphoreSlim(4);

        await Task.WhenAll(workspaces.Select(async workspace =>
        {
            // The wait sits outside the try, so a cancellation while waiting never reaches the
            // finally and never releases a slot that was not taken. That cancellation surfaces
            // through WhenAll.
            await gate.WaitAsync(cancellationToken);
            try
            {
                await EnrichWorkspaceAsync(client, workspace, cancellationToken);
            }
            catch
            {
                // Any failure for one workspace is contained here. Its status becomes Failed when
                // AWS reported ERROR, otherwise Attention, and the registration text becomes the
                // value that SetOverallStatus treats as Attention.
                workspace.OverallStatus = workspace.AwsStatus == "ERROR" ? "Failed" : "Attention";
                workspace.Intune.RegistrationState = "Status unavailable";
            }
            finally
            {
                // Releasing in finally frees the slot whether enrichment succeeded or threw.
                gate.Release();
            }
        }));
    }

    private async Task EnrichWorkspaceAsync(GraphServiceClient client, ProvisioningWorkspaceVm workspace, CancellationToken cancellationToken)
    {
        // Without a computer name there is nothing to look up, so the status comes from the AWS
        // state and the default Intune and app values.
        if (string.IsNullOrWhiteSpace(workspace.ComputerName))
        {
            SetOverallStatus(workspace);
            return;
        }

        // Single quotes are doubled for the quoted OData literal, so O'Neil-PC becomes O''Neil-PC.
        var deviceName = EscapeOData(workspace.ComputerName!);
        // Asking for at most two devices on the v1.0 endpoint is enough to tell zero, one and
        // several matches apart.
        using var deviceJson = await GetJsonAsync(client,
            $"deviceManagement/managedDevices" +
            $"?$filter=deviceName eq '{deviceName}'" +
            $"&$select=id,userId,deviceName,azureADDeviceId," +
            $"deviceRegistrationState,complianceState,deviceEnrollmentType," +
            $"enrollmentProfileName,serialNumber,osVersion," +
            $"enrolledDateTime,lastSyncDateTime" +
            $"&$top=2", false, cancellationToken);

        var devices = Values(deviceJson).ToList();
        if (devices.Count != 1)
        {
            // With zero or several matches, only the registration text changes and no Autopilot or
            // app data is fetched.
            workspace.Intune.RegistrationState = devices.Count == 0 ? "Awaiting enrollment" : "Multiple devices found";
            SetOverallStatus(workspace);
            return;
        }

        var device = devices[0];
        // The whole Intune object is replaced. A missing or null registration state falls back to
        // "Registered".
        workspace.Intune = new IntuneProvisioningVm
        {
            Found = true,
            ManagedDeviceId = Text(device, "id"),
            UserId = Text(device, "userId"),
            EntraDeviceId = Text(device, "azureADDeviceId"),
            RegistrationState = Text(device, "deviceRegistrationState") ?? "Registered",
            ComplianceState = Text(device, "complianceState"),
            EnrollmentType = Text(device, "deviceEnrollmentType"),
            EnrollmentProfileName = Text(device, "enrollmentProfileName"),
            SerialNumber = Text(device, "serialNumber"),
            OsVersion = Text(device, "osVersion"),
            EnrolledDateTime = Date(device, "enrolledDateTime"),
            LastSyncDateTime = Date(device, "lastSyncDateTime")
        };

        // Autopilot and app lookups need the managed device id; when it is blank, their default
        // values stay in place.
        if (!string.IsNullOrWhiteSpace(workspace.Intune.ManagedDeviceId))
        {
            workspace.Autopilot = await GetAutopilotAsync(client, workspace.Intune.ManagedDeviceId!, cancellationToken);
            workspace.Applications = await GetApplicationStatusesAsync(
                client,
                workspace.Intune.UserId,
                workspace.Intune.ManagedDeviceId!,
                cancellationToken);
        }

        SetOverallStatus(workspace);
    }

    /// <summary>
    /// Precedence is Failed, then Ready, then Attention or In progress. Failed comes from AWS ERROR
    /// or any app whose status is "failed" in any letter case.
    /// </summary>
    private static void SetOverallStatus(ProvisioningWorkspaceVm workspace)
    {
        if (workspace.AwsStatus == "ERROR" || workspace.Applications.Any(x =>
                x.Status.Equals("failed", StringComparison.OrdinalIgnoreCase)))
        {
            // One failed app is enough, even if every other app installed.
            workspace.OverallStatus = "Failed";
        }
        else if (workspace.Intune.Found &&
                 workspace.Intune.RegistrationState.Equals("registered", StringComparison.OrdinalIgnoreCase) &&
                 workspace.RequiredApps > 0 &&
                 workspace.RequiredAppsInstalled == workspace.RequiredApps)
        {
            // RequiredApps must be above zero, so a registered device with no required apps stays
            // In progress. With 3 of 3 required apps installed it is Ready, but with 2 of 3 it is
            // not.
            workspace.OverallStatus = "Ready";
        }
        else
        {
            // Only the two texts set by the multiple-match branch and the enrichment catch give
            // Attention. Any other state, including "Awaiting enrollment", gives In progress.
            workspace.OverallStatus =
                workspace.Intune.RegistrationState is "Multiple devices found" or "Status unavailable"
                    ? "Attention"
                    : "In progress";
        }
    }

    private async Task<AutopilotProvisioningVm?> GetAutopilotAsync(
        GraphServiceClient client,
        string managedDeviceId,
        CancellationToken cancellationToken)
    {
        // Up to 999 identities come from the beta endpoint in a single request, and the match is
        // made in memory over that one response.
        using var json = await GetJsonAsync(client,
            "deviceManagement/windowsAutopilotDeviceIdentities?$top=999", true, cancellationToken);

        var identity = Values(json).FirstOrDefault(x =>
            string.Equals(Text(x, "managedDeviceId"), managedDeviceId, StringComparison.OrdinalIgnoreCase));

        // FirstOrDefault on the JsonElement struct returns a default element whose kind is
        // Undefined, which is how a missing match is detected.
        if (identity.ValueKind == JsonValueKind.Undefined)
            return new AutopilotProvisioningVm { Found = false, EnrollmentState = "Awaiting device" };

        return new AutopilotProvisioningVm
        {
            Found = true,
            EnrollmentState = Text(identity, "enrollmentState") ?? "Unknown",
            ProfileAssignmentStatus = Text(identity, "deploymentProfileAssignmentStatus"),
            ProfileAssignmentDetail = Text(identity, "deploymentProfileAssignmentDetailedStatus"),
            RemediationState = Text(identity, "remediationState"),
            LastContactedDateTime = Date(identity, "lastContactedDateTime")
        };
    }

    private async Task<List<ProvisioningAppVm>> GetApplicationStatusesAsync(
        GraphServiceClient client,
        string? userId,
        string managedDeviceId,
        CancellationToken cancellationToken)
    {
        // The per-user app-state path needs both ids, so a missing one yields an empty list
        // without a Graph call.
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(managedDeviceId))
            return [];

        // Both ids are percent-encoded because they are placed as URL path segments.
        var path =
            $"users/{Uri.EscapeDataString(userId)}/mobileAppIntentAndStates/{Uri.EscapeDataString(managedDeviceId)}";

        using var json = await GetJsonAsync(client, path, true, cancellationToken);

        var root = json.RootElement;
        // Accepts the payload either wrapped in a "value" object or as the bare object.
        if (root.TryGetProperty("value", out var value) &&
            value.ValueKind == JsonValueKind.Object)
        {
            root = value;
        }

        if (!root.TryGetProperty("mobileAppList", out var apps) ||
            apps.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // Apps are ordered by status rank and then by name, so failed ones come first. Error code
        // and last sync are always null here.
        return apps.EnumerateArray()
            .Select(app => new ProvisioningAppVm
            {
                Id = Text(app, "applicationId"),
                Name = Text(app, "displayName") ?? "Unnamed application",
                Version = Text(app, "displayVersion"),
                Status = Text(app, "installState") ?? "unknown",
                Intent = Text(app, "mobileAppIntent"),
                StatusDetail = FormatAppIntent(Text(app, "mobileAppIntent")),
                ErrorCode = null,
                LastSyncDateTime = null
            })
            .Where(app => !string.IsNullOrWhiteSpace(app.Id) || !string.IsNullOrWhiteSpace(app.Name))
            .OrderBy(app => GetApplicationStatusOrder(app.Status))
            .ThenBy(app => app.Name)
            .ToList();
    }

    /// <summary>
    /// Known intent codes map to readable labels, unknown codes pass through unchanged, and blank
    /// input gives null.
    /// </summary>
    private static string? FormatAppIntent(string? intent)
    {
        if (string.IsNullOrWhiteSpace(intent))
        {
            return null;
        }

        return intent switch
        {
            "requiredInstall" => "Required",
            "requiredUninstall" => "Required uninstall",
            "availableInstall" => "Available",
            "availableWithoutEnrollment" => "Available without enrollment",
            "notAvailable" => "Not available",
            _ => intent
        };
    }

    /// <summary>
    /// Matching is case-insensitive through lowercasing, so "PendingInstall" ranks 1. Null or
    /// unrecognised statuses rank 5 and sort last.
    /// </summary>
    private static int GetApplicationStatusOrder(string? status)
    {
        return status?.ToLowerInvariant() switch
        {
            "failed" => 0,
            "pendinginstall" => 1,
            "notinstalled" => 2,
            "installed" => 3,
            "notapplicable" => 4,
            _ => 5
        };
    }

    /// <summary>
    /// The returned document belongs to the caller, and every caller here disposes it with using.
    /// </summary>
    private static async Task<JsonDocument> GetJsonAsync(GraphServiceClient client, string path, bool beta, CancellationToken cancellationToken)
    {
        var baseUrl = client.RequestAdapter.BaseUrl!;
        // Cuts the client's base URL at its last slash to remove the version segment before "beta"
        // or "v1.0" is appended. A base ending in a slash would lose only that slash.
        baseUrl = baseUrl[..baseUrl.LastIndexOf('/')];
        var requestUrl = $"{baseUrl}/{(beta ? "beta" : "v1.0")}/{path}";

        var request = new RequestInformation { HttpMethod = Method.GET, URI = new Uri(requestUrl) };

        // Mapping 4XX and 5XX responses to ODataError makes the adapter throw that type, which the
        // catch below rewraps.
        var errors = new Dictionary<string, ParsableFactory<IParsable>>
        {
            ["4XX"] = Microsoft.Graph.Models.ODataErrors.ODataError.CreateFromDiscriminatorValue,
            ["5XX"] = Microsoft.Graph.Models.ODataErrors.ODataError.CreateFromDiscriminatorValue
        };

        try
        {
            var response = await client.RequestAdapter.SendPrimitiveAsync<Stream>(request, errors, cancellationToken);
            if (response is null)
            {
                // A null stream is turned into an exception so callers never parse a missing body.
                throw new InvalidOperationException($"Microsoft Graph returned an empty response for {requestUrl}.");
            }

            return await JsonDocument.ParseAsync(response, cancellationToken: cancellationToken);
        }
        catch (Microsoft.Graph.Models.ODataErrors.ODataError error)
        {
            // The Graph error code and message are folded into the new message, and the original
            // error stays as the inner exception.
            var code = error.Error?.Code ?? "Unknown";
            var message = error.Error?.Message ?? error.Message;
            throw new InvalidOperationException(
                $"Microsoft Graph request failed for '{requestUrl}'. Code: {code}. Message: {message}", error);
        }
    }

    /// <summary>
    /// Yields the items of the top-level "value" array, or nothing when it is absent or not an
    /// array. Enumeration is lazy, so callers finish it before their document is disposed.
    /// </summary>
    private static IEnumerable<JsonElement> Values(JsonDocument document)
    {
        if (document.RootElement.TryGetProperty("value", out var values))
        {
            if (values.ValueKind != JsonValueKind.Array)
                yield break;

            foreach (var value in values.EnumerateArray())
                yield return value;
        }
    }

    private static string? Text(JsonElement element, string name)
    {
        // Missing properties and JSON null both give null. Other kinds go through ToString, so
        // strings come back unquoted and numbers or booleans come back as their JSON text.
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        return value.ToString();
    }

    private static int? Number(JsonElement element, string name)
    {
        // Gives null when the property is missing or is not a number that fits an Int32, such as a
        // string or a fraction.
        if (!element.TryGetProperty(name, out var value) || !value.TryGetInt32(out var number))
            return null;
        return number;
    }

    /// <summary>
    /// Parses with the invariant culture and keeps any offset. A missing, null or unparsable value
    /// gives null instead of throwing.
    /// </summary>
    private static DateTimeOffset? Date(JsonElement element, string name)
        => DateTimeOffset.TryParse(
               Text(element, name),
               CultureInfo.InvariantCulture,
               DateTimeStyles.RoundtripKind,
               out var date)
            ? date
            : null;

    /// <summary>
    /// Doubling quotes is the OData rule for embedding a quote inside a single-quoted string
    /// literal.
    /// </summary>
    private static string EscapeOData(string value) => value.Replace("'", "''");
}
