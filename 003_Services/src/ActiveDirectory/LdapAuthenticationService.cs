/*
 * Checks a username and password by attempting a Negotiate bind to the domain. A successful bind
 * returns true, LDAP result 49 returns false, and any other exception is rethrown to the caller.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Net;

namespace Services.ActiveDirectory
{
    public class LdapAuthenticationService
    {
        private readonly string _domain;

        public LdapAuthenticationService(string domain)
        {
            _domain = domain;
        }

        public bool Authenticate(string username, string password)
        {
            try
            {
                var credentials = new NetworkCredential($"{_domain}\\{username}", password);

                using (var connection = new LdapConnection(new LdapDirectoryIdentifier(_domain), credentials, AuthType.Negotiate))
                {
                    connection.Credential = credentials;
                    connection.Bind(); // Attempt to bind (authenticate)
                    return true; // Success
                }
            }
            catch (LdapException e) when (e.ErrorCode == 49)
            {
                // 49: invalid credentials.
                return false;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
