using System.DirectoryServices.Protocols;
using System.Net;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Authentication;
using Models.Context;

namespace Services;

/// <summary>
/// Directory sign-in for SAM names: binds to the domain controller with the user's own
/// credentials (PreferredDomain, else the portal's FQDN; Negotiate, as the other directory lookups
/// here), then reads the user's names, mail and groups over that same connection. A refused bind,
/// a user that cannot be read or an unreachable directory give null, which the login treats as a
/// failed sign-in.
/// </summary>
public class AdAuthService(IDbContextFactory<WsmContext> contextFactory, ILoggingService loggingService) : IAdAuthService
{
    private readonly IDbContextFactory<WsmContext> _contextFactory = contextFactory;
    private readonly ILoggingService _loggingService = loggingService;

    public async Task<AdUser> AuthenticateAsync(string username, string password)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password)) return null;

        // "CORP\jdoe" signs in as jdoe of the configured domain.
        var samAccount = username.Substring(username.LastIndexOf('\\') + 1);

        PortalConfiguration configuration;
        await using (var db = _contextFactory.CreateDbContext())
        {
            configuration = await db.PortalConfiguration.AsNoTracking().FirstOrDefaultAsync();
        }

        var server = !string.IsNullOrWhiteSpace(configuration?.PreferredDomain) ? configuration.PreferredDomain : configuration?.FQDN;
        if (string.IsNullOrWhiteSpace(server)) return null;

        var searchBase = !string.IsNullOrWhiteSpace(configuration.DefaultUserOU)
            ? configuration.DefaultUserOU
            : string.Join(",", server.Split(':')[0].Split('.').Select(part => "DC=" + part));

        try
        {
            return await Task.Run(() =>
            {
                using var connection = new LdapConnection(server)
                {
                    Credential = new NetworkCredential(samAccount, password, server),
                    AuthType = AuthType.Negotiate
                };
                connection.Bind();

                var filter = $"(&(objectClass=user)(sAMAccountName={EscapeLdapFilterValue(samAccount)}))";
                var response = (SearchResponse)connection.SendRequest(new SearchRequest(searchBase, filter, SearchScope.Subtree,
                    "sAMAccountName", "givenName", "sn", "mail", "memberOf"));
                if (response.Entries.Count == 0) return null;

                var entry = response.Entries[0];
                return new AdUser
                {
                    UserName = First(entry, "sAMAccountName") ?? samAccount,
                    FirstName = First(entry, "givenName") ?? string.Empty,
                    LastName = First(entry, "sn") ?? string.Empty,
                    Email = First(entry, "mail") ?? string.Empty,
                    // memberOf holds group DNs; the group name is the first RDN's value.
                    Groups = (entry.Attributes["memberOf"]?.GetValues(typeof(string)) ?? Array.Empty<object>())
                        .Cast<string>()
                        .Select(GroupName)
                        .Where(name => !string.IsNullOrEmpty(name))
                        .ToList()
                };
            });
        }
        catch (LdapException e) when (e.ErrorCode == 49)
        {
            // 49: invalid credentials.
            return null;
        }
        catch (Exception e)
        {
            _loggingService.CreateErrorLog($"Directory sign-in for {samAccount} against {server} failed: {e.Message}", nameof(AdAuthService), nameof(AuthenticateAsync), LoggingSeverity.Warning, e, LogSource.Portal);
            return null;
        }
    }

    private static string First(SearchResultEntry entry, string attribute)
    {
        var values = entry.Attributes[attribute]?.GetValues(typeof(string));
        return values != null && values.Length > 0 ? (string)values[0] : null;
    }

    private static string GroupName(string dn)
    {
        var first = dn.Split(',')[0];
        var equals = first.IndexOf('=');
        return equals >= 0 ? first.Substring(equals + 1) : first;
    }

    private static string EscapeLdapFilterValue(string value)
    {
        return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
    }
}
