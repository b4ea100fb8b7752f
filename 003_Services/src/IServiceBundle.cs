/*
 * Groups the configuration, user, logging and workspace services and a shared memory cache behind
 * one interface, exposing each as a get-only property so a consumer can take a single dependency.
 */
using Microsoft.Extensions.Caching.Memory;

namespace Services;

public interface IServiceBundle
{
    IConfigurationService ConfigurationService { get; }

    IUserService UserService { get; }

    ILoggingService LoggingService { get; }
    IWorkspacesService WorkspacesService { get; }

    IMemoryCache Cache { get; }
}
