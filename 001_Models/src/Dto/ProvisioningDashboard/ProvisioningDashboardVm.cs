/*
 * Builds the provisioning dashboard view: a list of WorkSpace rows, each holding Intune and
 * Autopilot enrollment state and its applications. Every count and percentage is a computed
 * property worked out afresh from the row data on each read, so the summary follows any later
 * change to the settable fields.
 */
namespace Models.Dto.ProvisioningDashboard;

public sealed class ProvisioningDashboardVm
{
	public IReadOnlyList<ProvisioningWorkspaceVm> Workspaces { get; init; } = [];
	public DateTime GeneratedAt { get; init; }
	public int Total => Workspaces.Count;
	/// <summary>
	/// Exact, case-sensitive matches; Attention counts both Attention and Failed, and a row with
	/// any other status counts only in Total.
	/// </summary>
	public int Ready => Workspaces.Count(x => x.OverallStatus == "Ready");
	public int InProgress => Workspaces.Count(x => x.OverallStatus == "In progress");
	public int Attention => Workspaces.Count(x => x.OverallStatus is "Attention" or "Failed");
}

public sealed class ProvisioningWorkspaceVm
{
	public int Id { get; init; }
	public int ApProfileId { get; init; }
	public string ProfileName { get; init; }
	public string WorkSpaceId { get; init; }
	public string ComputerName { get; init; }
	public string UserName { get; init; }
	public string DisplayName { get; init; }
	public string Account { get; init; }
	public string Region { get; init; }
	public string AwsStatus { get; init; }
	public string AwsError { get; init; }
	public DateTime CreatedDate { get; init; }
	/// <summary>
	/// Starts as In progress, so a new row counts in InProgress until it is set.
	/// </summary>
	public string OverallStatus { get; set; } = "In progress";
	public IntuneProvisioningVm Intune { get; set; } = new();
	public AutopilotProvisioningVm Autopilot { get; set; } = new();
	public List<ProvisioningAppVm> Applications { get; set; } = [];
	/// <summary>
	/// Counts every application whose Status is installed in any letter case, whatever its Intent;
	/// a null Status is not counted.
	/// </summary>
	public int InstalledApps => Applications.Count(x => string.Equals(x.Status, "installed", StringComparison.OrdinalIgnoreCase));
	public int TotalApps => Applications.Count;
	/// <summary>
	/// Rounded percentage, 0 when there are no apps instead of dividing by zero. Math.Round rounds
	/// halves to even: 2 of 3 gives 67, 1 of 8 gives 12.
	/// </summary>
	public int AppProgress => TotalApps == 0 ? 0 : (int)Math.Round(InstalledApps * 100d / TotalApps);
	public int RequiredApps => Applications.Count(x => x.IsRequired);
	public int RequiredAppsInstalled => Applications.Count(x => x.IsRequired && x.IsInstalled);
	public int OptionalApps => Applications.Count(x => x.IsOptional);
	public int OptionalAppsInstalled => Applications.Count(x => x.IsOptional && x.IsInstalled);
	public int DeploymentApps => RequiredApps + OptionalApps;
	public int DeploymentAppsInstalled => RequiredAppsInstalled + OptionalAppsInstalled;
	/// <summary>
	/// Counts only apps with a required or optional Intent, leaving others out. For example 3
	/// required and 1 optional with 2 installed gives 50.
	/// </summary>
	public int DeploymentAppProgress => DeploymentApps == 0 ? 0 : (int)Math.Round(DeploymentAppsInstalled * 100d / DeploymentApps);
}

public sealed class IntuneProvisioningVm
{
	/// <summary>
	/// Default text for a row that has not been filled in; Found starts false.
	/// </summary>
	public string RegistrationState { get; set; } = "Awaiting enrollment";
	public string UserId { get; set; }
	public bool Found { get; set; }
	public string ManagedDeviceId { get; set; }
	public string EntraDeviceId { get; set; }
	public string ComplianceState { get; set; }
	public string EnrollmentType { get; set; }
	public string EnrollmentProfileName { get; set; }
	public string SerialNumber { get; set; }
	public string OsVersion { get; set; }
	public DateTimeOffset? EnrolledDateTime { get; set; }
	public DateTimeOffset? LastSyncDateTime { get; set; }
}

public sealed class AutopilotProvisioningVm
{
	public string EnrollmentState { get; set; } = "Awaiting device";
	public bool Found { get; set; }
	public string ProfileAssignmentStatus { get; set; }
	public string ProfileAssignmentDetail { get; set; }
	public string RemediationState { get; set; }
	public DateTimeOffset? LastContactedDateTime { get; set; }
}

public sealed class ProvisioningAppVm
{
	public string? Id { get; init; }
	public string? Name { get; init; }
	public string? Version { get; init; }
	public string? Intent { get; init; }
	public string? Status { get; init; }
	public string? StatusDetail { get; init; }
	public int? ErrorCode { get; init; }
	public DateTimeOffset? LastSyncDateTime { get; init; }

	public bool IsInstalled =>
		string.Equals(Status, "installed", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Case-insensitive; a null Intent is neither required nor optional, and no Intent value
	/// matches both lists.
	/// </summary>
	public bool IsRequired =>
		string.Equals(Intent, "requiredInstall", StringComparison.OrdinalIgnoreCase) ||
		string.Equals(Intent, "required", StringComparison.OrdinalIgnoreCase) ||
		string.Equals(Intent, "requiredAndAvailableInstall", StringComparison.OrdinalIgnoreCase);

	public bool IsOptional =>
		string.Equals(Intent, "availableInstall", StringComparison.OrdinalIgnoreCase) ||
		string.Equals(Intent, "availableWithoutEnrollment", StringComparison.OrdinalIgnoreCase) ||
		string.Equals(Intent, "available", StringComparison.OrdinalIgnoreCase);
}
