/*
 * Authenticates a username and password asynchronously, returning an AdUser.
 */
using Models.Authentication;

namespace Services;

public interface IAdAuthService
{
    Task<AdUser> AuthenticateAsync(string username, string password);
}
