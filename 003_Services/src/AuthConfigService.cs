/*
 * Reads the sign-in settings from the portal configuration table and maps them to an
 * OpenIdConnectConfig. When no row exists or the query throws, it falls back to a config with
 * sign-in disabled.
 */
using Microsoft.EntityFrameworkCore;
using Models.Context;
using Models.Dto;

namespace Services;

public class AuthConfigService : IAuthConfigService
{
    private readonly IDbContextFactory<WsmContext> _contextFactory;

    public AuthConfigService(IDbContextFactory<WsmContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<OpenIdConnectConfig> GetOpenIdConnectConfigAsync()
    {
        try
        {
            await using var context = _contextFactory.CreateDbContext();
            
            // Only the row with the lowest Id is used. A null SessionTimeout becomes 30, and a
            // null or empty LoginButtonName becomes "OpenID Login".
            var config = await context.PortalConfiguration
                .OrderBy(x => x.Id)
                .Select(x => new OpenIdConnectConfig
                {
                    SessionTimeout = x.SessionTimeout ?? 30,
                    Authority = x.Authority,
                    ClientId = x.ClientId,
                    ClientSecret = x.ClientSecret,
                    IsEnabled = x.OIDCAuthentication,
                    ButtonText = !string.IsNullOrEmpty(x.LoginButtonName) ? x.LoginButtonName : "OpenID Login",
                })
                .FirstOrDefaultAsync();

            return config ?? new OpenIdConnectConfig { IsEnabled = false };
        }
        catch (Exception)
        {
            // Any database failure is swallowed here, so OpenID sign-in is turned off instead of
            // an error reaching the caller.
            return new OpenIdConnectConfig { IsEnabled = false };
        }
    }
}
