/*
 * Tracks live agent connections, the latest stats each one reports, and which connections have an
 * end-process command in progress. All state is guarded by one lock. Register binds an identity to
 * a connection, and Observe stores fresh stats for it. Begin then picks exactly one matching
 * recent snapshot, validates the target process and marks the connection busy. End clears that
 * mark.
 */
using System.Diagnostics.CodeAnalysis;
using Models.Dto;

namespace WSM.Hubs;

public sealed class ProcessCommandRegistry
{
    public sealed record Agent(
        string ConnectionId,
        ProcessAgentRegistration Identity,
        string Account,
        string Region,
        string Fleet,
        string SessionId);

    private sealed record Snapshot(Agent Agent, LiveAgentStats Stats, DateTime ReceivedUtc);

    private readonly object _gate = new();
    private readonly Dictionary<string, Agent> _agents = new();
    private readonly Dictionary<string, Snapshot> _snapshots = new();
    private readonly HashSet<string> _busy = new();

    public void Register(Agent agent)
    {
        lock (_gate)
        {
            // Record equality compares all members. Re-registering an identical agent is allowed,
            // but a different identity on the same connection throws.
            if (_agents.TryGetValue(agent.ConnectionId, out var existing) && existing != agent)
                throw new InvalidOperationException(
                    "Agent identity cannot change on a live connection.");
            _agents[agent.ConnectionId] = agent;
        }
    }

    public void Remove(string connection)
    {
        lock (_gate) { _agents.Remove(connection); _snapshots.Remove(connection); }
    }

    public bool Observe(
        string connection, LiveAgentStats stats, string account, string region, string fleet,
        string sessionId, DateTime now)
    {
        lock (_gate)
        {
            // Rejects stats whose identity or placement differs from the registration. It also
            // rejects timestamps outside the range (now−60s, now+30s]. At 12:00:00, for example,
            // 11:59:00 is rejected and 12:00:30 is accepted.
            if (!_agents.TryGetValue(connection, out var agent) ||
                !Same(agent.Identity.InstanceId, stats.InstanceId) ||
                !Same(agent.Identity.Username, stats.Username) ||
                agent.Account != account || agent.Region != region ||
                agent.Fleet != fleet || agent.SessionId != sessionId ||
                stats.TimestampUtc <= now.AddSeconds(-60) ||
                stats.TimestampUtc > now.AddSeconds(30)) return false;
            // Out-of-order or repeated reports with a timestamp no newer than the stored one are
            // ignored.
            if (_snapshots.TryGetValue(connection, out var old) &&
                old.Stats.TimestampUtc >= stats.TimestampUtc) return false;
            _snapshots[connection] = new Snapshot(agent, stats, now);
            return true;
        }
    }

    public (Agent Agent, LiveProcessStats Process)? Begin(
        EndProcessRequest request, string sessionId, DateTime now)
    {
        lock (_gate)
        {
            // Both the time of receipt and the agent's own timestamp must fall within the last 60
            // seconds.
            var matches = _snapshots.Values.Where(s =>
                s.Agent.Account == request.Account && s.Agent.Region == request.Region &&
                s.Agent.Fleet == request.Fleet && s.Agent.SessionId == sessionId &&
                Same(s.Agent.Identity.InstanceId, request.InstanceId) &&
                Same(s.Agent.Identity.Username, request.Username) &&
                s.ReceivedUtc > now.AddSeconds(-60) &&
                s.Stats.TimestampUtc > now.AddSeconds(-60)).ToList();
            // Zero or several matching agents both return null, so a command never goes to an
            // ambiguous target.
            if (matches.Count != 1) return null;
            var snap = matches[0];
            // Matching on StartedUtc as well as ProcessId guards against a reused process id.
            // SingleOrDefault throws if two live entries match.
            var process = snap.Stats.Processes?.SingleOrDefault(p =>
                p.ProcessId == request.ProcessId && p.StartedUtc == request.StartedUtc && !p.HasExited);
            // Refuses to end the agent's own process. A false from _busy.Add means a command is
            // already in progress on that connection; otherwise the caller must later call End to
            // release it.
            if (process is null || process.ProcessId == snap.Agent.Identity.AgentProcessId ||
                !_busy.Add(snap.Agent.ConnectionId)) return null;
            return (snap.Agent, process);
        }
    }

    /// <summary>
    /// Returns 0 for an unknown connection.
    /// </summary>
    public int AgentProcessId(string connection) { lock (_gate) return _agents.TryGetValue(connection, out var a) ? a.Identity.AgentProcessId : 0; }

    public void End(string connection) { lock (_gate) _busy.Remove(connection); }

    /// <summary>
    /// Instance and user names are compared ordinally, ignoring case.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
