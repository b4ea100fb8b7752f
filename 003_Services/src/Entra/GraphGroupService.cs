/*
 * Reads Entra ID groups, users and group memberships through the shared Graph client from
 * IGraphAuthProvider, and removes a user from a group. Each method fetches the client first and
 * then sends its own query. The listing methods follow Graph's next-page links until none is
 * returned, so their results hold every page. Group members are turned into account names, and the
 * NetBIOS prefix for those names comes from the DirectoryAccounts table, read through a
 * short-lived database context.
 */
using Azure.Core;
using Azure.Identity;
using Microsoft.Graph;
using Microsoft.Graph.Groups.Item.Members;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using Models;
using Models.Context;
using Microsoft.EntityFrameworkCore;
using Models.Dto;
using Services.Interfaces;



namespace Services.Entra
{
    public class GraphGroupService : IGraphGroupService
    {


        private readonly IGraphAuthProvider _authProvider;
        private readonly IDbContextFactory<WsmContext> _contextFactory;

        public GraphGroupService(IGraphAuthProvider authProvider, IDbContextFactory<WsmContext> contextFactory)
        {
            _authProvider = authProvider;
            _contextFactory = contextFactory;
        }

        public async Task<Microsoft.Graph.Models.Group> GetGroupByNameAsync(string groupName)
        {
            var client = await _authProvider.GetClientAsync();

            var groups = await client.Groups.GetAsync(requestConfig =>
            {
                // Single quotes are doubled because the name sits inside an OData string literal,
                // so O'Brien becomes 'O''Brien'. With Top 1 the call returns the first match or
                // null, so duplicate display names yield just one group.
                requestConfig.QueryParameters.Filter = $"displayName eq '{groupName?.Replace("'", "''")}'";
                requestConfig.QueryParameters.Top = 1;
                requestConfig.QueryParameters.Select = new[] { "id", "displayName" };
            });

            return groups?.Value?.FirstOrDefault();

            


        }

        public async Task<List<Microsoft.Graph.Models.Group>> GetAllGroupsAsync()
        {
            var client = await _authProvider.GetClientAsync();


            {
                var groups = new List<Microsoft.Graph.Models.Group>();


                var page = await client.Groups.GetAsync(requestConfig =>
                {
                    // 999 asks Graph for large pages; the loop below still fetches any later
                    // pages.
                    requestConfig.QueryParameters.Top = 999;
                    requestConfig.QueryParameters.Select = new[] { "id", "displayName", "securityEnabled", "mailEnabled", "groupTypes", "visibility" };
                });

                if (page?.Value != null)
                    groups.AddRange(page.Value);

                // Each further page is fetched from the next link returned with the previous page,
                // and the loop ends when a page carries no such link.
                while (!string.IsNullOrEmpty(page?.OdataNextLink))
                {
                    page = await client.Groups.WithUrl(page.OdataNextLink).GetAsync();

                    if (page?.Value != null)
                        groups.AddRange(page.Value);
                }

                return groups;
            }
        }

        public async Task<Microsoft.Graph.Models.User?> GetUserByEmail(string email)
        {
            var client = await _authProvider.GetClientAsync();

            // The match is on userPrincipalName, not the mail property, so an address that differs
            // from the user's UPN finds no one; null is returned when nothing matches.
            var query = new UsersRequestBuilder.UsersRequestBuilderGetQueryParameters
            {
                Filter = $"userPrincipalName eq '{email?.Replace("'", "''")}'",
                Top = 1
            };

            var users = await client.Users
            .GetAsync(config => config.QueryParameters = query);

            return users?.Value?.FirstOrDefault();
        }

        public async Task<List<ADUser>> GetGroupMembersAsync(string groupId, string directoryId)
        {
            var client = await _authProvider.GetClientAsync();
            var members = new List<ADUser>();

            using var db = _contextFactory.CreateDbContext();
            // The directory account supplies the NetBIOS prefix; with no row for directoryId, no
            // Graph call is made and an empty list is returned.
            var account = db.DirectoryAccounts
                .FirstOrDefault(x => x.DirectoryId == directoryId);

            if (account is not null)
            {
                var response = await client.Groups[groupId].Members.GetAsync(config =>
                {
                    config.QueryParameters = new MembersRequestBuilder.MembersRequestBuilderGetQueryParameters
                    {
                        Select = new[]
                        {
                    "id",                    // DirectoryObject.Id
                    "displayName",           // DirectoryObject.DisplayName
                    "userPrincipalName",     // User.userPrincipalName
                    "onPremisesSamAccountName" // User.onPremisesSamAccountName
                }
                    };
                });

                while (response != null)
                {
                    foreach (var member in response.Value ?? new List<DirectoryObject>())
                    {
                        // Only user objects are kept; nested groups, devices and other member
                        // types are skipped.
                        if (member is Microsoft.Graph.Models.User user)
                        {
                            var userName = string.IsNullOrWhiteSpace(user.OnPremisesSamAccountName)
                                ? user.UserPrincipalName
                                : user.OnPremisesSamAccountName;

                            members.Add(new ADUser
                            {
                                UserName = userName.Contains('@') ? userName : $"{account.NetBios}\\{userName}"
                            });
                        }
                    }

                    if (string.IsNullOrEmpty(response.OdataNextLink))
                        break;

                    response = await client.Groups[groupId].Members
                        .WithUrl(response.OdataNextLink)
                        .GetAsync();
                }
            }

            return members;
        }


        public async Task RemoveGroupMembersAsync(string userId, string groupId)
        {
            var client = await _authProvider.GetClientAsync();

            // Deleting the members/{id}/$ref link removes only the membership; the user object
            // itself stays in the directory.
            var requestInfo = new Microsoft.Kiota.Abstractions.RequestInformation
            {
                HttpMethod = Microsoft.Kiota.Abstractions.Method.DELETE,
                UrlTemplate = "{+baseurl}/groups/{groupId}/members/{userId}/$ref",
                PathParameters = new Dictionary<string, object>
                {
                    { "groupId", groupId },
                    { "userId", userId }
                }
            };

            await client.RequestAdapter.SendNoContentAsync(requestInfo);
        }



    }
}
