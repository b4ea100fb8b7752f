using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace WSM.Filters
{
    /// <summary>
    /// Action filter that checks if PortalConfiguration exists in the database
    /// and automatically redirects to setup if not configured.
    /// </summary>
    public class ConfigurationCheckFilter : IAsyncActionFilter
    {
        private readonly IConfigurationService _configurationService;

        public ConfigurationCheckFilter(IConfigurationService configurationService)
        {
            _configurationService = configurationService;
        }

        /// <summary>
        /// A null configuration, or any exception while reading it, short-circuits the action with
        /// a redirect to /Setup/, and the exception is not logged. The setup actions themselves
        /// must be excluded from this filter, or requests would keep redirecting.
        /// </summary>
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // Check if configuration exists and redirect if not
            try
            {
                var configuration = await _configurationService.GetConfiguration();
                if (configuration == null)
                {
                    context.Result = new RedirectResult("/Setup/");
                    return;
                }
            }
            catch
            {
                // If we can't even check configuration, redirect to setup
                context.Result = new RedirectResult("/Setup/");
                return;
            }

            // Continue to the controller action
            await next();
        }
    }
}
