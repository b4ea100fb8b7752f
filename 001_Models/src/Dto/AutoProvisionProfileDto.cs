/*
 * Describes one auto-provisioning profile: group, account, directory, bundle, region, mode,
 * encryption and removal options, and a provisioned WorkSpace count.
 */
namespace Models.Dto;

public sealed class AutoProvisionProfileDto
{
    /// <summary>
    /// Id can be set only during object initialisation.
    /// </summary>
    public int Id { get; init; }
    public string GroupName { get; set; }
    public string AccountId { get; set; }
    public string DirectoryId { get; set; }
    public string BundleId { get; set; }
    public string Region { get; set; }
    public string Mode { get; set; }
    public bool EnableProfile { get; set; }
    public bool EncryptRoot { get; set; }
    public bool EncryptUser { get; set; }
    public bool TerminateOnGroupRemoval { get; set; }
    public int ProvisionedWorkspaceCount { get; set; }
}
