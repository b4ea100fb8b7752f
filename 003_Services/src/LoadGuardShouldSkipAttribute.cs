using System;
using System.Linq.Expressions;
using Hangfire;
using Hangfire.Common;
using Hangfire.Server;
using Hangfire.States;

/// <summary>
/// Job filter attribute marking recurring jobs that may be skipped or deferred under load.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface, Inherited = true)]
public sealed class LoadGuardShouldSkipAttribute(string jobName) : JobFilterAttribute
{
    /// <summary>Recurring-job name.</summary>
    public string JobName { get; } = jobName;

    /// <summary>Whether the job is critical. Default false.</summary>
    public bool IsCritical { get; set; } = false;

    /// <summary>
    /// The parameter name holding the scope id (<c>instanceId</c> or <c>engineName</c>).
    /// </summary>
    public string? ArgumentName { get; set; }

    /// <summary>Queue of the job. Defaults to "default".</summary>
    public string QueueName { get; set; } = "default";
}
