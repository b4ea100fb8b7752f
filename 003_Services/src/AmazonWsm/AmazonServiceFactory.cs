/*
 * Gives callers one entry point to the Amazon-related services, resolving each from the dependency
 * injection container only when first asked for. The constructor wraps one GetRequiredService call
 * per service interface in a Lazy field. Each property reads its field's Value, so the first read
 * resolves the service and later reads return that same cached instance. State is per factory
 * instance: two factories resolve separately, and nothing is resolved until a property is read.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Services.AmazonWsm
{
    public class AmazonServiceFactory : IAmazonServiceFactory
    {
        /// <summary>
        /// Each Lazy field is written only in the constructor and holds a deferred lookup that runs
        /// at most once. Until its matching property is read, no instance of that service exists.
        /// </summary>
        private Lazy<IAmazonAppStreamService> _amazonAppStreamService;

        private Lazy<IAmazonClientFactory> _amazonClientFactory;

        private Lazy<IAmazonCloudWatchService> _amazonCloudWatchService;

        private Lazy<IAmazonCoreService> _amazonCoreService;

        private Lazy<IAmazonCostOptimizerService> _amazonCostOptimizerService;

        private Lazy<IAmazonEc2Service> _amazonEc2Service;

        private Lazy<IAmazonS3Service> _amazonS3Service;

        private Lazy<IAmazonSupportService> _amazonSupportService;

        private Lazy<IAmazonValidationService> _amazonValidationService;

        private Lazy<IAmazonWorkspaceAuthorisationService> _amazonWorkspaceAuthorisationService;

        private Lazy<IAmazonWorkspaceCommunicationService> _amazonWorkspaceCommunicationService;

        private Lazy<IAmazonWorkspaceDetailsService> _amazonWorkspaceDetailsService;

        private Lazy<IAmazonWorkspaceImageService> _amazonWorkspaceImageService;

        private Lazy<IAmazonWorkspaceLifecycleService> _amazonWorkspaceLifecycleService;

        private Lazy<IAmazonWorkspaceMonitoringService> _amazonWorkspaceMonitoringService;

        private Lazy<IAmazonWorkspaceProvisioningService> _amazonWorkspaceProvisioningService;

        private Lazy<IAmazonWorkspaceTaggingService> _amazonWorkspaceTaggingService;

        private Lazy<IAmazonWorkspaceUpdateService> _amazonWorkspaceUpdateService;

        /// <summary>
        /// Only builds the wrappers and calls nothing on the provider, so a missing registration
        /// surfaces on the first read of the matching property rather than when the factory is
        /// created. Every lambda captures serviceProvider, so that provider must remain undisposed
        /// for as long as any property may still be read for the first time.
        /// </summary>
        public AmazonServiceFactory(IServiceProvider serviceProvider, IAmazonAppStreamService amazonAppStreamService)
        {
            _amazonAppStreamService = new Lazy<IAmazonAppStreamService>(() => serviceProvider.GetRequiredService<IAmazonAppStreamService>());
            _amazonClientFactory = new Lazy<IAmazonClientFactory>(() => serviceProvider.GetRequiredService<IAmazonClientFactory>());
            _amazonCloudWatchService = new Lazy<IAmazonCloudWatchService>(() => serviceProvider.GetRequiredService<IAmazonCloudWatchService>());
            // The AmazonCoreService resolved here is a separate lookup from any IAmazonCoreService
            // injected directly into other services, such as the S3 service. Whether they are the
            // same object depends on the registration's lifetime.
            _amazonCoreService = new Lazy<IAmazonCoreService>(() => serviceProvider.GetRequiredService<IAmazonCoreService>());
            _amazonCostOptimizerService = new Lazy<IAmazonCostOptimizerService>(() => serviceProvider.GetRequiredService<IAmazonCostOptimizerService>());
            _amazonEc2Service = new Lazy<IAmazonEc2Service>(() => serviceProvider.GetRequiredService<IAmazonEc2Service>());
            // If IAmazonS3Service, or any interface here, has no registration, GetRequiredService
            // throws InvalidOperationException. Lazy's default thread-safe mode caches that
            // exception, so each later read of the property rethrows it instead of retrying
            // resolution.
            _amazonS3Service = new Lazy<IAmazonS3Service>(() => serviceProvider.GetRequiredService<IAmazonS3Service>());
            _amazonSupportService = new Lazy<IAmazonSupportService>(() => serviceProvider.GetRequiredService<IAmazonSupportService>());
            _amazonValidationService = new Lazy<IAmazonValidationService>(() => serviceProvider.GetRequiredService<IAmazonValidationService>());
            _amazonWorkspaceAuthorisationService = new Lazy<IAmazonWorkspaceAuthorisationService>(() => serviceProvider.GetRequiredService<IAmazonWorkspaceAuthorisationService>());
            _amazonWorkspaceCommunicationService = new Lazy<IAmazonWorkspaceCommunicationService>(() => serviceProvider.GetRequiredService<IAmazonWorkspaceCommunicationService>());
            _amazonWorkspaceDetailsService = new Lazy<IAmazonWorkspaceDetailsService>(() => serviceProvider.GetRequiredService<IAmazonWorkspaceDetailsService>());
            _amazonWorkspaceImageService = new Lazy<IAmazonWorkspaceImageService>(() => serviceProvider.GetRequiredService<IAmazonWorkspaceImageService>());
            _amazonWorkspaceLifecycleService = new Lazy<IAmazonWorkspaceLifecycleService>(() => serviceProvider.GetRequiredService<IAmazonWorkspaceLifecycleService>());
            _amazonWorkspaceMonitoringService = new Lazy<IAmazonWorkspaceMonitoringService>(() => serviceProvider.GetRequiredService<IAmazonWorkspaceMonitoringService>());
            _amazonWorkspaceProvisioningService = new Lazy<IAmazonWorkspaceProvisioningService>(() => serviceProvider.GetRequiredService<IAmazonWorkspaceProvisioningService>());
            _amazonWorkspaceTaggingService = new Lazy<IAmazonWorkspaceTaggingService>(() => serviceProvider.GetRequiredService<IAmazonWorkspaceTaggingService>());
            _amazonWorkspaceUpdateService = new Lazy<IAmazonWorkspaceUpdateService>(() => serviceProvider.GetRequiredService<IAmazonWorkspaceUpdateService>());
        }

        /// <summary>
        /// Reading a property forces its Lazy. If several threads make the first read at once, one
        /// runs the lookup, the others wait, and all receive the same instance.
        /// </summary>
        public IAmazonClientFactory AmazonClientFactory => _amazonClientFactory.Value;

        public IAmazonAppStreamService AmazonAppStreamService => _amazonAppStreamService.Value;

        public IAmazonCloudWatchService AmazonCloudWatchService => _amazonCloudWatchService.Value;

        public IAmazonCoreService AmazonCoreService => _amazonCoreService.Value;

        public IAmazonCostOptimizerService AmazonCostOptimizerService => _amazonCostOptimizerService.Value;

        public IAmazonEc2Service AmazonEc2Service => _amazonEc2Service.Value;

        public IAmazonS3Service AmazonS3Service => _amazonS3Service.Value;

        public IAmazonSupportService AmazonSupportService => _amazonSupportService.Value;

        public IAmazonValidationService AmazonValidationService => _amazonValidationService.Value;

        public IAmazonWorkspaceAuthorisationService AmazonWorkspaceAuthorisationService => _amazonWorkspaceAuthorisationService.Value;

        public IAmazonWorkspaceCommunicationService AmazonWorkspaceCommunicationService => _amazonWorkspaceCommunicationService.Value;

        public IAmazonWorkspaceDetailsService AmazonWorkspaceDetailsService => _amazonWorkspaceDetailsService.Value;

        public IAmazonWorkspaceImageService AmazonWorkspaceImageService => _amazonWorkspaceImageService.Value;

        public IAmazonWorkspaceLifecycleService AmazonWorkspaceLifecycleService => _amazonWorkspaceLifecycleService.Value;

        public IAmazonWorkspaceMonitoringService AmazonWorkspaceMonitoringService => _amazonWorkspaceMonitoringService.Value;

        public IAmazonWorkspaceProvisioningService AmazonWorkspaceProvisioningService => _amazonWorkspaceProvisioningService.Value;

        public IAmazonWorkspaceTaggingService AmazonWorkspaceTaggingService => _amazonWorkspaceTaggingService.Value;

        /// <summary>
        /// Because the Lazy keeps the first result, a service registered as transient is still
        /// handed out as a single instance by this factory for its whole lifetime.
        /// </summary>
        public IAmazonWorkspaceUpdateService AmazonWorkspaceUpdateService => _amazonWorkspaceUpdateService.Value;
    }
}
