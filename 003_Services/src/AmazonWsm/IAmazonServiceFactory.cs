/*
 * Declares a single access point that exposes each Amazon service interface as a read-only
 * property. A consumer can depend on this one type to reach the AppStream, CloudWatch, core,
 * cost-optimiser, EC2, S3, support, validation and workspace-specific services, plus the client
 * factory. Only getters are defined, so which instances are returned and whether they are shared
 * is decided by the implementing class.
 */
namespace Services.AmazonWsm;

public interface IAmazonServiceFactory
{
    public IAmazonAppStreamService AmazonAppStreamService { get; }
    public IAmazonCloudWatchService AmazonCloudWatchService { get; }
    public IAmazonCoreService AmazonCoreService { get; }
    public IAmazonCostOptimizerService AmazonCostOptimizerService { get; }
    public IAmazonEc2Service AmazonEc2Service { get; }
    public IAmazonS3Service AmazonS3Service { get; }
    public IAmazonSupportService AmazonSupportService { get; }
    public IAmazonValidationService AmazonValidationService { get; }
    public IAmazonWorkspaceAuthorisationService AmazonWorkspaceAuthorisationService { get; }
    public IAmazonWorkspaceCommunicationService AmazonWorkspaceCommunicationService { get; }
    public IAmazonWorkspaceDetailsService AmazonWorkspaceDetailsService { get; }
    public IAmazonWorkspaceImageService AmazonWorkspaceImageService { get; }
    public IAmazonWorkspaceLifecycleService AmazonWorkspaceLifecycleService { get; }
    public IAmazonWorkspaceMonitoringService AmazonWorkspaceMonitoringService { get; }
    public IAmazonWorkspaceProvisioningService AmazonWorkspaceProvisioningService { get; }

    public IAmazonWorkspaceTaggingService AmazonWorkspaceTaggingService
    {
        get;
    }

    public IAmazonWorkspaceUpdateService AmazonWorkspaceUpdateService { get; }
    public IAmazonClientFactory AmazonClientFactory {get; }

}
