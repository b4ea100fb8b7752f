/*
 * Reads person accounts that have a mail attribute from an LDAP directory and maps each into an
 * ActiveDirectoryUser. SyncDirectory opens its own connection for each call, binds with the stored
 * credentials, then sends one paged search repeatedly, passing each page's server cookie into the
 * next request until the server returns no more pages. A separate Base64 sync cookie is held in
 * the instance; GetSyncCookie decodes it into bytes, UpdateSyncCookie replaces it from a DirSync
 * response, and SyncCookie exposes the current value.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Net;
using Models.AD;

namespace Services.ActiveDirectory
{
    public class ActiveDirectorySyncService
    {
        private readonly string _domain;
        private readonly string _searchBase;
        private readonly NetworkCredential _credentials;
        /// <summary>
        /// Base64 text. The constructor seeds it, only UpdateSyncCookie changes it, and SyncCookie
        /// reads it.
        /// </summary>
        private string _syncCookie;

        public ActiveDirectorySyncService(string domain, string searchBase, string syncCookie, NetworkCredential credentials)
        {
            _domain = domain;
            _searchBase = searchBase;
            _credentials = credentials;
            _syncCookie = syncCookie;
        }

        /// <summary>
        /// Collects every matching entry across all pages into one list in memory. Nothing is
        /// returned until the last page has been read.
        /// </summary>
        public List<ActiveDirectoryUser> SyncDirectory()
        {
            var results = new List<ActiveDirectoryUser>();

            using (var connection = new LdapConnection(new LdapDirectoryIdentifier(_domain), _credentials, AuthType.Negotiate))
            {
                connection.Credential = _credentials;
                // The paging control needs LDAP v3; the Linux client library starts at v2.
                connection.SessionOptions.ProtocolVersion = 3;
                // Authenticates before any search is sent; a failed bind throws and no users are
                // returned.
                connection.Bind();

                // Search request
                string filter = "(&(objectClass=user)(objectCategory=person)(mail=*))"; // Only users with email
                // A null attribute list asks the server for all attributes of each entry.
                var searchRequest = new SearchRequest(
                    _searchBase,
                    filter,
                    SearchScope.Subtree, // Full directory sync
                    null
                );

                // The control starts without a cookie, so the first request begins at the first
                // page.
                var pageControl = new PageResultRequestControl();
                searchRequest.Controls.Add(pageControl);

                do
                {
                // Perform search
                var response = (SearchResponse)connection.SendRequest(searchRequest);

                foreach (SearchResultEntry entry in response.Entries)
                {
                    // Extract fields
                    var _ObjectGUID = new Guid((byte[])entry.Attributes["objectGUID"][0]).ToString();
                    // givenName and sn are optional and fall back to empty strings; objectGUID,
                    // sAMAccountName and mail are read without a presence check.
                    var firstName = entry.Attributes.Contains("givenName") ? entry.Attributes["givenName"][0].ToString() : string.Empty;
                    var lastName = entry.Attributes.Contains("sn") ? entry.Attributes["sn"][0].ToString() : string.Empty;
                    var username = entry.Attributes["sAMAccountName"][0].ToString();
                    var email = entry.Attributes["mail"][0].ToString();

                    var _userRecord = new ActiveDirectoryUser
                    {
                        Guid = _ObjectGUID,
                        FirstName = firstName,
                        LastName = lastName,
                        UserName = username,
                        Email = email
                    };

                    results.Add(_userRecord);
                }

                // Cleared before the scan so a page without a paging response control cannot reuse
                // the previous page's cookie. The loop continues only while the server returns a
                // non-empty cookie, and an empty one marks the last page.
                pageControl.Cookie = null;
                foreach (DirectoryControl control in response.Controls)
                {
                    if (control is PageResultResponseControl pageResponse)
                    {
                        pageControl.Cookie = pageResponse.Cookie;
                        break;
                    }
                }
                } while (pageControl.Cookie.Length > 0);
            }

            return results;
        }

        /// <summary>
        /// Gives null when no cookie is stored; text that is not valid Base64 throws.
        /// </summary>
        private byte[] GetSyncCookie()
        {
            // Return null for full sync or saved cookie for incremental
            return !string.IsNullOrEmpty(_syncCookie) ? Convert.FromBase64String(_syncCookie) : null;
        }

        /// <summary>
        /// Takes the cookie from the first DirSync response control only. If there is none, the
        /// stored value stays unchanged.
        /// </summary>
        private void UpdateSyncCookie(SearchResponse response)
        {
            foreach (DirectoryControl control in response.Controls)
            {
                if (control is DirSyncResponseControl dirSyncResponse)
                {
                    _syncCookie = Convert.ToBase64String(dirSyncResponse.Cookie); // Save for next sync
                    break;
                }
            }
        }

        public string SyncCookie
        {
            get { return _syncCookie; }
        }


    }
}
