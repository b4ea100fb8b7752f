namespace WSM.ViewModels.Options;

/// <summary>
/// Settings of the background engine shown on the settings page: when scheduled compute type
/// changes pause after many logins, and how WorkSpaces and EC2 instances are watched.
/// </summary>
public class WsmEngineOptions
{
    /// <summary>
    /// Number of logins that pauses scheduled compute type changes.
    /// </summary>
    public int SchedulePauseThreshold { get; set; }

    /// <summary>
    /// Minutes before paused scheduled compute type changes resume.
    /// </summary>
    public int SchedulePauseMinutes { get; set; }

    public bool StopUnhealthyWorkspacesEnabled { get; set; }

    public WsmEngineWorkSpacesOptions WorkSpaces { get; set; }

    public WsmEngineEc2Options Ec2 { get; set; }
}

/// <summary>
/// How the engine watches WorkSpaces.
/// </summary>
public class WsmEngineWorkSpacesOptions
{
    public bool Enabled { get; set; }

    public int StoppedOnNonRunningState { get; set; }

    public bool UnhealthyStatuses { get; set; }

    public bool ProvisionMonitoringEnabled { get; set; }

    public int ProvisioningTimeout { get; set; }
}

/// <summary>
/// How the engine watches EC2 instances.
/// </summary>
public class WsmEngineEc2Options
{
    public bool Enabled { get; set; }

    public bool UnhealthyStatuses { get; set; }
}
