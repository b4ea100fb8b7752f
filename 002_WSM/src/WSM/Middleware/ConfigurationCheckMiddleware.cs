/*
 * Redirects requests to /Setup/ until the configuration service returns a stored configuration.
 * The setup and stats controllers are exempt from this check.
 */
using Models;
using Models.Dto;
using Services;
using WSM.Configuration;

namespace WSM.Middleware;

public class ConfigurationCheckMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IConfigurationService _configurationService;

    public ConfigurationCheckMiddleware(
        RequestDelegate next,
        IWebHostEnvironment env,
        IConfigurationService configurationService,
        DatabaseSettings databaseSettings
    )
    {
        _next = next;
        _configurationService = configurationService;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            var ignoredControllers = new List<string>() { "setup", "stats" };
            // Requests with no controller route value are checked too. Exempt names are compared
            // in lowercase, so the setup pages never redirect to themselves.
            if (context.GetRouteData().Values["controller"] is not { } controller || !ignoredControllers.Contains(controller.ToString().ToLower()))
            {
                var configuration = await _configurationService.GetConfiguration();
                if (configuration == null)
                {
                    throw new KeyNotFoundException();
                }
            }
        }
        catch (Exception)
        {
            // Any failure, including a configuration lookup that throws, is treated as missing
            // configuration. The request ends with this redirect and never reaches later
            // middleware.
            context.Response.Redirect("/Setup/");
            return;
        }

        await _next(context);
    }
}
