/*
 * Supplies the OpenID Connect configuration asynchronously.
 */
namespace Services;

using Models.Dto;

public interface IAuthConfigService
{
    Task<OpenIdConnectConfig> GetOpenIdConnectConfigAsync();
}
