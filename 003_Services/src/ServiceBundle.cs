/*
 * Groups five commonly used dependencies (configuration, user, logging and workspace services,
 * plus the in-memory cache) into one object, so consumers can take a single constructor parameter.
 */
using Microsoft.Extensions.Caching.Memory;

namespace Services
{
    public class ServiceBundle : IServiceBundle
    {
        public ServiceBundle(IConfigurationService configurationService,
            IUserService userService, ILoggingService loggingService, IWorkspacesService workspacesService,
            IMemoryCache cache)
        {
            ConfigurationService = configurationService;
            UserService = userService;
            LoggingService = loggingService;
            WorkspacesService = workspacesService;
            Cache = cache;
        }

        /// <summary>
        /// Setters are private and only the constructor assigns them, so each property keeps the
        /// instance injected at construction.
        /// </summary>
        public IConfigurationService ConfigurationService { get; private set; }
        public IUserService UserService { get; private set; }
        public ILoggingService LoggingService { get; private set; }
        public IWorkspacesService WorkspacesService { get; private set; }
        public IMemoryCache Cache { get; private set; }
    }
}
