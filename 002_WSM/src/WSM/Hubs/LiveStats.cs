/*
 * SignalR hub that joins portal users to live per-fleet stats and lets them ask a connected agent
 * to end a process in a user's AppStream session. An agent calls RegisterProcessAgent with the
 * shared key header, is matched to exactly one current session and is recorded in
 * ProcessCommandRegistry. BroadcastAgentStats then pushes its stats to the fleet group that
 * viewers joined through SubscribeFleet. EndUserProcess asks the registry for a target agent,
 * invokes "EndProcess" on that agent's connection, and always releases the registry slot and
 * audits the outcome. Per-connection state lives in Context.Items: the current fleet group and the
 * last registration rejection.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Models;
using Models.Dto;
using Services;
using Services.AmazonWsm;

namespace WSM.Hubs;

public class LiveStats : Hub
{
    /// <summary>
    /// Used both as the prefix of fleet group names and as the Context.Items key holding the
    /// connection's current fleet group.
    /// </summary>
    private const string FleetPrefix = "__wsm_fleet__:";
    private readonly WorkSpacesApplicationsService _applications;
    private readonly ILogger<LiveStats> _logger;
    private readonly ProcessCommandRegistry _commands;
    private readonly IConfiguration _configuration;
    private readonly ILoggingService _audit;

    public LiveStats(
        WorkSpacesApplicationsService applications,
        ILogger<LiveStats> logger,
        ProcessCommandRegistry commands,
        IConfiguration configuration,
        ILoggingService audit)
    {
        _applications = applications;
        _logger = logger;
        _commands = commands;
        _configuration = configuration;
        _audit = audit;
    }

    /// <summary>
    /// Serialising the parts as a JSON array keeps them separated, so account "a:b" with region "c"
    /// cannot share a group with account "a" and region "b:c". ("111","eu-west-1","f1") gives the
    /// prefix followed by ["111","eu-west-1","f1"].
    /// </summary>
    static string FleetGroup(string account, string region, string fleet) =>
        FleetPrefix + System.Text.Json.JsonSerializer.Serialize(new[] { account, region, fleet });

    [Authorize(Policy = "Permissions.Navigation.WorkspacesApplications")]
    public async Task<FleetLiveTopology> SubscribeFleet(string account, string region, string fleet)
    {
        // Length limits are checked before any inventory lookup.
        if (string.IsNullOrWhiteSpace(account) || account.Length > 50 ||
            string.IsNullOrWhiteSpace(region) || region.Length > 50 ||
            string.IsNullOrWhiteSpace(fleet) || fleet.Length > 150)
        {
            throw new HubException("Invalid fleet scope.");
        }
        var inventory = await _applications.Inventory(Context.ConnectionAborted);
        // The fleet must appear in the configured inventory with an exact ordinal match on all
        // three parts.
        if (!inventory.Fleets.Any(f => f.Account == account && f.Region == region && f.Fleet.Name == fleet))
        {
            throw new HubException("Fleet is unavailable in the configured accounts.");
        }
        var group = FleetGroup(account, region, fleet);
        // A connection holds at most one fleet group; the old one is left only when the new group
        // differs, so resubscribing to the same fleet keeps membership.
        if (Context.Items.TryGetValue(FleetPrefix, out var current) && current is string previous && previous != group)
        {
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, previous);
        }
        // The topology is fetched before joining and recording the group, so a failed fetch leaves
        // the connection outside the new group.
        var topology = await _applications.FleetLive(account, region, fleet, Context.ConnectionAborted);
        await Groups.AddToGroupAsync(Context.ConnectionId, group);
        Context.Items[FleetPrefix] = group;
        return topology;
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        // Drops any agent registration held by this connection so commands are not routed to a
        // closed connection.
        _commands.Remove(Context.ConnectionId);
        await base.OnDisconnectedAsync(exception);
    }

    public async Task RegisterProcessAgent(ProcessAgentRegistration registration)
    {
        var http = Context.GetHttpContext();
        // A missing HttpContext counts as non-HTTPS, since the null-conditional yields null and
        // null != true.
        if (http?.Request.IsHttps != true)
        {
            throw RejectProcessRegistration("The portal does not recognise this connection as HTTPS. Check TLS termination and forwarded protocol configuration.");
        }
        var configuredKey = _configuration["LiveAgentCommands:SharedKey"];
        if (string.IsNullOrWhiteSpace(configuredKey))
        {
            throw RejectProcessRegistration("LiveAgentCommands:SharedKey is missing from the running portal configuration. Check the IIS worker environment and restart WAS after system environment changes.");
        }
        // ValidAgentKey repeats this check; doing it here first gives a specific diagnostic for a
        // short configured key.
        if (configuredKey.Length < 32)
        {
            throw RejectProcessRegistration("The portal command key is shorter than the required 32 characters.");
        }
        var suppliedKey = http.Request.Headers["X-WSM-Live-Command-Key"].ToString();
        if (string.IsNullOrEmpty(suppliedKey))
        {
            throw RejectProcessRegistration("The agent command authentication header is missing. Check the installed agent version and proxy header forwarding.");
        }
        if (!ProcessCommandAccess.ValidAgentKey(configuredKey, suppliedKey))
        {
            throw RejectProcessRegistration("The agent command key does not match the running portal configuration.");
        }
        // Identity fields are validated only after the key check passes.
        if (registration == null || registration.WindowsSessionId <= 0 || registration.AgentProcessId <= 0 ||
            string.IsNullOrWhiteSpace(registration.InstanceId) || registration.InstanceId.Length > 50 ||
            string.IsNullOrWhiteSpace(registration.Username) || registration.Username.Length > 256)
        {
            throw RejectProcessRegistration("Invalid process agent identity. A username, instance ID and interactive Windows session are required.");
        }
        ApplicationSession session;
        try
        {
            // FindProcessSession throws HubException for no match or an ambiguous match; that case
            // is mapped to the message below.
            session = await FindProcessSession(registration.InstanceId, registration.Username);
            _commands.Register(new ProcessCommandRegistry.Agent(
                Context.ConnectionId, registration, session.Account, session.Region, session.Session.FleetName, session.Session.Id));
            _logger.LogInformation("Process command agent registered on connection {ConnectionId}.", Context.ConnectionId);
        }
        catch (HubException)
        {
            throw RejectProcessRegistration("No unique current AppStream session matches this agent's instance ID and resolved username.");
        }
        catch (OperationCanceledException) when (Context.ConnectionAborted.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            throw RejectProcessRegistration("The portal could not complete session lookup or connection registration. Check AWS session discovery and reconnect the agent.");
        }
    }

    /// <summary>
    /// Logs and audits each reason at most once per minute per connection. With the same reason at
    /// t=0s, 30s and 60s, only 0s and 60s are logged. A different reason is logged at once and
    /// replaces the stored pair. The exception is returned for the caller to throw.
    /// </summary>
    private HubException RejectProcessRegistration(string reason)
    {
        var now = DateTime.UtcNow;
        if (!Context.Items.TryGetValue("__wsm_process_registration_diagnostic", out var existing) ||
            existing is not ValueTuple<string, DateTime> last ||
            last.Item1 != reason || now >= last.Item2.AddMinutes(1))
        {
            Context.Items["__wsm_process_registration_diagnostic"] = (reason, now);
            _logger.LogWarning("Process command registration rejected on {ConnectionId}: {Reason}", Context.ConnectionId, reason);
            // Audit failures are swallowed so the rejection is still returned.
            try
            {
                _audit.CreateLog(
                    "AppStream process registration",
                    $"{reason} Connection: {Context.ConnectionId}",
                    "", "", "WSMAgent",
                    Models.Enums.LoggingSeverity.Error, nameof(LiveStats), nameof(RegisterProcessAgent),
                    Models.Enums.LogSource.Web);
            }
            catch (Exception)
            {
                _logger.LogWarning("Unable to persist the process registration diagnostic.");
            }
        }
        return new HubException(reason);
    }

    /// <summary>
    /// Exactly one live session must match the instance and username case-insensitively. Two
    /// matches throw even when FindSession returned one of them.
    /// </summary>
    async Task<ApplicationSession> FindProcessSession(string instance, string username)
    {
        var live = await _applications.Live(Context.ConnectionAborted);
        var now = DateTime.UtcNow;
        // A stats object stamped with the current time is built only so FindSession's matching can
        // be reused.
        var stats = new Models.Dto.LiveAgentStats
        {
            InstanceId = instance,
            Username = username,
            TimestampUtc = now
        };
        var session = FleetLiveRouting.FindSession(live.Sessions, stats, now);
        if (session == null ||
            live.Sessions.Count(s => string.Equals(s.Session.InstanceId, instance, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(s.Session.UserId, username, StringComparison.OrdinalIgnoreCase)) != 1)
        {
            throw new HubException("The user no longer has an unambiguous current AppStream session.");
        }
        return session;
    }

    [Authorize(Policy = "Permissions.AppStream.EndProcess")]
    public async Task<Models.Dto.EndProcessResult> EndUserProcess(Models.Dto.EndProcessRequest request)
    {
        // Beyond the policy attribute, this requires an authenticated user with a SuperUser or
        // SuperAdmin role, or a locally issued EndProcess permission claim.
        if (!ProcessCommandAccess.CanEndProcess(Context.User))
        {
            throw new HubException("You do not have permission to end processes.");
        }
        if (request == null || request.ProcessId <= 0 || request.StartedUtc == default ||
            string.IsNullOrWhiteSpace(request.InstanceId) || request.InstanceId.Length > 50 ||
            string.IsNullOrWhiteSpace(request.Username) || request.Username.Length > 256 ||
            string.IsNullOrWhiteSpace(request.Account) || request.Account.Length > 50 ||
            string.IsNullOrWhiteSpace(request.Region) || request.Region.Length > 50 ||
            string.IsNullOrWhiteSpace(request.Fleet) || request.Fleet.Length > 150)
        {
            throw new HubException("Invalid process selection.");
        }
        // Scope is checked against the caller's claims before any session lookup.
        if (!ProcessCommandAccess.InScope(Context.User, request.Account, request.Region))
        {
            throw new HubException("This instance is outside your account or region access.");
        }
        var session = await FindProcessSession(request.InstanceId, request.Username);
        // Rejects the request if the session now belongs to another account, region or fleet than
        // the caller's view showed.
        if (session.Account != request.Account || session.Region != request.Region || session.Session.FleetName != request.Fleet)
        {
            throw new HubException("The selected session has changed. Refresh the fleet.");
        }
        // A null target means no agent/process could be reserved, and the request is refused.
        var target = _commands.Begin(request, session.Session.Id, DateTime.UtcNow);
        if (target == null)
        {
            throw new HubException("No unique, fresh command-enabled agent/process is available, or another command is in progress.");
        }
        // The agent-side expiry of 10 seconds falls before the hub's 12-second wait ends, so an
        // expired command can still report "Expired".
        var command = new Models.Dto.EndProcessCommand
        {
            CommandId = Guid.NewGuid(),
            InstanceId = request.InstanceId,
            Username = request.Username,
            WindowsSessionId = target.Value.Agent.Identity.WindowsSessionId,
            ProcessId = request.ProcessId,
            StartedUtc = request.StartedUtc,
            IssuedUtc = DateTime.UtcNow,
            ExpiresUtc = DateTime.UtcNow.AddSeconds(10)
        };
        // Stays "Failed" only if the finally block runs before either branch sets another value.
        var outcome = "Failed";
        try
        {
            // The "Requested" audit sits inside the try, so if it throws the outcome becomes
            // "Unconfirmed" and the registry slot is still released.
            AuditProcess(command, request, target.Value.Process.ProcessName, "Requested");
            // Linked to the caller's connection, so either the caller disconnecting or 12 seconds
            // passing cancels the invocation.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(Context.ConnectionAborted);
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            var result = await Clients.Client(target.Value.Agent.ConnectionId).InvokeAsync<Models.Dto.EndProcessResult>("EndProcess", command, timeout.Token);
            var returnedStatus = new[]
            {
                "Terminated", "AlreadyExited", "AccessDenied", "OwnershipMismatch", "ProcessChanged",
                "Expired", "Duplicate", "AgentProtected", "Unconfirmed", "Failed"
            };
            // A result counts only if it echoes this CommandId and uses a known status. A reply
            // for another command, or an unknown status, becomes "Unconfirmed".
            outcome = result?.CommandId == command.CommandId && returnedStatus.Contains(result.Status)
                ? result.Status
                : "Unconfirmed";
        }
        catch (OperationCanceledException)
        {
            outcome = "Unconfirmed";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Process command {CommandId} did not return a confirmed result.", command.CommandId);
            outcome = "Unconfirmed";
        }
        finally
        {
            // Runs on every path, releasing the agent's in-progress slot and writing the final
            // audit entry.
            _commands.End(target.Value.Agent.ConnectionId);
            AuditProcess(command, request, target.Value.Process.ProcessName, outcome);
        }
        return new Models.Dto.EndProcessResult { CommandId = command.CommandId, Status = outcome };
    }

    /// <summary>
    /// The process name comes from the registry's reserved process, not from the request. For
    /// example: "Terminated: notepad.exe (PID 4242, started …); command …; 111/eu-west-1/f1."
    /// </summary>
    void AuditProcess(Models.Dto.EndProcessCommand command, Models.Dto.EndProcessRequest request, string name, string outcome)
    {
        _audit.CreateLog(
            "AppStream End Process",
            $"{outcome}: {name} (PID {command.ProcessId}, started {command.StartedUtc:O}); command {command.CommandId}; {request.Account}/{request.Region}/{request.Fleet}.",
            request.InstanceId, request.Username, Context.User?.Identity?.Name ?? "Unknown", LoggingSeverity.Information,
            nameof(LiveStats), nameof(EndUserProcess), LogSource.Web);
    }

    public Task Subscribe(string machineName)
    {
        // Blank names and names with the fleet prefix are ignored, so these methods cannot join or
        // leave the fleet groups that SubscribeFleet checks.
        if (string.IsNullOrWhiteSpace(machineName) || machineName.StartsWith(FleetPrefix, StringComparison.Ordinal))
        {
            return Task.CompletedTask;
        }
        return Groups.AddToGroupAsync(Context.ConnectionId, machineName);
    }

    public Task Unsubscribe(string machineName)
    {
        if (string.IsNullOrWhiteSpace(machineName) || machineName.StartsWith(FleetPrefix, StringComparison.Ordinal))
        {
            return Task.CompletedTask;
        }
        return Groups.RemoveFromGroupAsync(Context.ConnectionId, machineName);
    }

    /// <summary>
    /// Invoked by the local portal agent. Routes per-process stats to
    /// the subscribers of the matching fleet.
    /// </summary>
    public async Task BroadcastAgentStats(Models.Dto.LiveAgentStats stats)
    {
        // Same header and configured key as agent registration.
        var configuredKey = _configuration["LiveAgentCommands:SharedKey"];
        var suppliedKey = Context.GetHttpContext()?.Request.Headers["X-WSM-Live-Command-Key"].ToString() ?? "";
        if (!string.IsNullOrWhiteSpace(configuredKey) && !ProcessCommandAccess.ValidAgentKey(configuredKey, suppliedKey))
        {
            throw new HubException("The agent is not authorised to publish stats.");
        }
        var live = await _applications.Live(Context.ConnectionAborted);
        // Stats that match no current session are dropped without a reply.
        var session = FleetLiveRouting.FindSession(live.Sessions, stats, DateTime.UtcNow);
        if (session == null)
        {
            return;
        }
        // Sent to the same group name SubscribeFleet adds viewers to.
        await Clients.Group(FleetGroup(session.Account, session.Region, session.Session.FleetName)).SendAsync("FleetLiveStats", stats);
    }
}

/// <summary>
/// Static claim and key checks shared by the hub methods.
/// </summary>
public static class ProcessCommandAccess
{
    public static bool CanEndProcess(ClaimsPrincipal? user)
    {
        // The permission claim must come from issuer "LOCAL AUTHORITY"; its value is compared
        // case-insensitively.
        return user?.Identity?.IsAuthenticated == true &&
               (user.IsInRole("SuperUser") || user.IsInRole("SuperAdmin") ||
                user.Claims.Any(c => c.Type == "Permission" && c.Issuer == "LOCAL AUTHORITY" &&
                    string.Equals(c.Value, "Permissions.AppStream.EndProcess", StringComparison.OrdinalIgnoreCase)));
    }

    public static bool InScope(ClaimsPrincipal user, string account, string region)
    {
        // A claim type the user lacks entirely means no restriction. Once any claim of that type
        // exists, a locally issued claim with the exact value is needed. A user with only Account
        // claim "111" is denied account "222" but allowed any region.
        static bool Allowed(ClaimsPrincipal principal, string type, string value) =>
            !principal.HasClaim(c => c.Type == type) ||
            principal.HasClaim(c => c.Type == type && c.Issuer == "LOCAL AUTHORITY" && c.Value == value);
        return user.IsInRole("SuperUser") || user.IsInRole("SuperAdmin") ||
               (Allowed(user, "Account", account) && Allowed(user, "Region", region));
    }

    public static bool ValidAgentKey(string configured, string supplied)
    {
        // Short configured keys and empty or oversized supplied keys are rejected before hashing.
        if (string.IsNullOrWhiteSpace(configured) || configured.Length < 32 ||
            string.IsNullOrEmpty(supplied) || supplied.Length > 512)
        {
            return false;
        }
        // Hashing both keys gives two 32-byte digests, so FixedTimeEquals compares equal-length
        // inputs and its time does not depend on where the keys differ.
        var left = SHA256.HashData(Encoding.UTF8.GetBytes(configured));
        var right = SHA256.HashData(Encoding.UTF8.GetBytes(supplied));
        return CryptographicOperations.FixedTimeEquals(left, right);
    }
}
