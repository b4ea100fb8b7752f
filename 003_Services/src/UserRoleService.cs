/*
 * Keeps the portal's role assignments in line with directory groups: it stores directory groups
 * and their mappings to application roles, and resolves group members over LDAP with the service
 * account and search base read from the stored portal configuration. SyncUserAdGroups drives the
 * whole flow: it first refreshes stored group names from the directory, then reads each group's
 * members' mail addresses and adds or removes user roles. Each added role is paired with an
 * ActiveDirectoryAssignedRole record, so only roles granted through a group are later withdrawn.
 * Every public method opens its own database context from the factory, so no context outlives a
 * call.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;

namespace Services;

public class UserRoleService(IDbContextFactory<WsmContext> contextFactory)
{
    /// <summary>
    /// The factory is the only state the service keeps; contexts are created and disposed per
    /// method.
    /// </summary>
    private IDbContextFactory<WsmContext> _contextFactory { get; set; } = contextFactory;

    public async Task<ActiveDirectoryGroup> AddAdGroup(ActiveDirectoryGroup request)
    {
        using var db = _contextFactory.CreateDbContext();
        
        // Groups are matched by directory object GUID rather than name, so adding the same group
        // twice returns the stored row (with its Id) instead of inserting a duplicate.
        var existing = await db.AdGroups.FirstOrDefaultAsync(x => x.ObjectGuid == request.ObjectGuid);
        if (existing != null) return existing;
        
        await db.AdGroups.AddAsync(request);
        db.SaveChanges();
        return request;
    }
    
    public async Task AddRoleMapping(ActiveDirectoryGroupRoleMapping request)
    {
        using var db = _contextFactory.CreateDbContext();
        
        await db.AdGroupRoleMappings.AddAsync(request);
        db.SaveChanges();
    }

    public async Task<List<ActiveDirectoryAssignedRole>> GetAdAssignedRoles()
    {
        using var db = _contextFactory.CreateDbContext();
        
        return await db.AdAssignRoles
            .Include(x => x.WsmRole)
            .ToListAsync();
    }

    /// <summary>
    /// Same as the overload above, restricted to one user's group-granted roles.
    /// </summary>
    public async Task<List<ActiveDirectoryAssignedRole>> GetAdAssignedRoles(Guid userId)
    {
        using var db = _contextFactory.CreateDbContext();
        
        return await db.AdAssignRoles
            .Include(x => x.WsmRole)
            .Where(x => x.UserId == userId)
            .ToListAsync();
    }
    
    public async Task<List<ActiveDirectoryGroup>> GetAdGroups()
    {
        using var db = _contextFactory.CreateDbContext();
        
        return await db.AdGroups
            .OrderBy(x => x.GroupName)
            .ToListAsync();
    }
    
    public async Task<List<RoleWithCount>> GetRoleWithCount()
    {
        using var db = _contextFactory.CreateDbContext();
        
        // GroupJoin keeps roles with no users, so such a role appears with UserCount 0 rather than
        // being dropped.
        return await db.Roles
            .GroupJoin(
                db.UserRoles,
                role => role.Id,
                userRole => userRole.RoleId,
                (role, roleUsers) => new RoleWithCount
                {
                    Id = role.Id,
                    Name = role.Name,
                    UserCount = roleUsers.Count()
                }
            )
            .OrderBy(x => x.Name)
            .ToListAsync();
    }
    
    public async Task<List<string>> GetAvailableRoledFromProvider(List<string> providerGroups)
    {
        using var db = _contextFactory.CreateDbContext();
        
        // Returns only the names from providerGroups that exist as roles, in database order; names
        // with no matching role are omitted.
        return await db.Roles.Where(x => providerGroups.Any(y => y == x.Name))
            .Select(x => x.Name!)
            .ToListAsync();
    }

    /// <summary>
    /// Looks a group up by account name under the configured search base and returns its object
    /// GUID, or null when no group matches or the entry has no objectGUID value.
    /// </summary>
    public async Task<Guid?> GetGroupObjectGuid(string groupName)
    {
        var server = string.Empty;
        var serviceAccount = string.Empty;
        var servicePassword = string.Empty;
        var defaultOu = string.Empty;
        
        using (var db = _contextFactory.CreateDbContext())
        {
            var configuration = await db.PortalConfiguration.FirstOrDefaultAsync();
            serviceAccount = configuration.ForestAccount;
            servicePassword = configuration.ForestPasswordDecrypted;
            defaultOu = configuration.ForestGroupOu;
            server = configuration.PreferredDomain;
        }
        
        using var connection = new LdapConnection(server)
        {
            Credential = new NetworkCredential(serviceAccount, servicePassword, server),
            AuthType = AuthType.Negotiate
        };
        
        var searchBase = defaultOu;
        // The name is escaped so characters such as parentheses or asterisks are matched literally
        // instead of changing the filter.
        var searchFilter = $"(&(objectClass=group)(sAMAccountName={EscapeLdapFilterValue(groupName)}))";
        var searchAttributes = new[] { "objectGUID" };
        var searchRequest = new SearchRequest(searchBase, searchFilter, SearchScope.Subtree, searchAttributes);
        var searchResponse = (SearchResponse)connection.SendRequest(searchRequest);
        
        if (searchResponse.Entries.Count == 0)
        {
            Console.WriteLine($"Group '{groupName}' not found.");
            return null;
        }
        
        // Only the first match is used if the subtree holds more than one entry with this name.
        var entry = searchResponse.Entries[0];
        var guidBytes = entry.Attributes["objectGUID"]?[0] as byte[];
        
        // The Guid(byte[]) constructor reverses Guid.ToByteArray, so the value stored here
        // produces the same bytes when later searched by objectGUID.
        return guidBytes != null ? new Guid(guidBytes) : null;
    }
    
    /// <summary>
    /// Like GetAvailableRoledFromProvider, but the matching role names are sorted.
    /// </summary>
    public async Task<List<string>> GetMatchingRoles(List<string> providerRoles)
    {
        using var db = _contextFactory.CreateDbContext();
        
        return await db.Roles.Where(x => providerRoles.Any(y => y == x.Name))
            .OrderBy(x => x.Name)
            .Select(x => x.Name!)
            .ToListAsync();
    }

    public async Task<List<ActiveDirectoryGroupRoleMapping>> GetRoleMappings()
    {
        using var db = _contextFactory.CreateDbContext();
        
        return await db.AdGroupRoleMappings
            .Include(x => x.ActiveDirectoryGroup)
            .Include(x => x.WsmRole)
            .ToListAsync();
    }
    
    public async Task<List<ActiveDirectoryGroupRoleMapping>> GetRoleMappings(Guid roleId)
    {
        using var db = _contextFactory.CreateDbContext();
        
        return await db.AdGroupRoleMappings
            .Where(x => x.WsmRoleId == roleId)
            .Include(x => x.ActiveDirectoryGroup)
            .ToListAsync();
    }

    /// <summary>
    /// No Distinct is applied: if groups A and B both map the role "Editor", "Editor" is returned
    /// twice.
    /// </summary>
    public async Task<List<string>> GetUserRolesFromGroups(List<string> groups)
    {
        using var db = _contextFactory.CreateDbContext();
        
        return await db.AdGroupRoleMappings
            .Where(x => groups.Any(y => y == x.ActiveDirectoryGroup.GroupName))
            .Select(x => x.WsmRole.Name!)
            .ToListAsync();
    }
    
    /// <summary>
    /// A group still referenced by any role mapping is left in place; the call then does nothing,
    /// as it does for an unknown id.
    /// </summary>
    public async Task RemoveAdGroup(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        
        if (await db.AdGroupRoleMappings.AnyAsync(x => x.ActiveDirectoryGroupId == id)) return;

        var found = await db.AdGroups.FirstOrDefaultAsync(x => x.Id == id);
        if (found == null) return;
        db.AdGroups.Remove(found);
        db.SaveChanges();
    }
    
     public async Task RemoveRoleMapping(int adGroupId, Guid roleId)
     {
         using var db = _contextFactory.CreateDbContext();
         
         // These records identify users who hold the role because of this group; roles granted any
         // other way have no such record and are not touched.
         var previouslyAssignedUsers = db.AdAssignRoles
             .Where(r => r.ActiveDirectoryGroupId == adGroupId && r.WsmRoleId == roleId)
             .ToList();
         
         var mapping = await db.AdGroupRoleMappings
                                   .FirstOrDefaultAsync(x => x.ActiveDirectoryGroupId == adGroupId && x.WsmRoleId == roleId);

         // Both the user's role row and the record of it are removed, so a later sync can add them
         // again if the mapping is recreated.
         foreach (var assignment in previouslyAssignedUsers)
         {
             var userRole = await db.UserRoles
                 .FirstOrDefaultAsync(r => r.UserId == assignment.UserId && r.RoleId == roleId);

             if (userRole != null)
             {
                 db.UserRoles.Remove(userRole);
             }

             db.AdAssignRoles.Remove(assignment);
         }
         
         if (mapping != null)
         {
             db.AdGroupRoleMappings.Remove(mapping);
         }
        
         // All removals are committed together; if no mapping and no assignments exist, nothing
         // changes.
         db.SaveChanges();
     }
     
    
     public async Task SyncUserAdGroups()
     {
         // Group names are refreshed first so mappings and name-based lookups see current
         // directory names.
         await SyncAdGroups();

         using var db = _contextFactory.CreateDbContext();
         
         var allUsers = db.Users.ToList();
         var allAdGroups = db.AdGroups.Include(g => g.RoleMappings).ToList();
         
         foreach (var adGroup in allAdGroups)
         {
             var adMemberEmails = await GetAdGroupMembers(adGroup.ObjectGuid);
             
             var matchedUsers = allUsers
                                  .Where(u => adMemberEmails.Contains(u.Email!, StringComparer.OrdinalIgnoreCase))
                                  .ToList();
             
             // Mappings are queried again here rather than taken from adGroup.RoleMappings.
             var mappings = db.AdGroupRoleMappings.Where(m => m.ActiveDirectoryGroupId == adGroup.Id).ToList();
             
             foreach (var mapping in mappings)
             {
                 var roleId = mapping.WsmRoleId;

                 // Mappings that point to a role no longer in the database are skipped.
                 if (await db.Roles.FindAsync(roleId) == null) continue;
                 
                 foreach (var user in matchedUsers)
                 {
                     // The Local check catches rows added earlier in this same run but not yet
                     // saved, e.g. when two groups map the same role to one user; the database
                     // query covers rows saved before.
                     var alreadyAssigned = db.UserRoles.Local.Any(r => r.UserId == user.Id && r.RoleId == roleId)
                                           || await db.UserRoles
                                                   .AnyAsync(r => r.UserId == user.Id && r.RoleId == roleId);

                     if (!alreadyAssigned)
                     {
                         db.UserRoles.Add(new IdentityUserRole<Guid> { UserId = user.Id, RoleId = roleId });
                         db.AdAssignRoles.Add(new ActiveDirectoryAssignedRole { UserId = user.Id, WsmRoleId = roleId, ActiveDirectoryGroupId = adGroup.Id, DateAssigned = DateTime.UtcNow });
                     }
                 }
                 
                 // This query reads saved rows, so assignments added above in this run are not
                 // among them until SaveChangesAsync runs at the end.
                 var previouslyAssignedUsers = db.AdAssignRoles
                     .Where(r => r.ActiveDirectoryGroupId == adGroup.Id && r.WsmRoleId == roleId)
                     .ToList();

                 foreach (var assignment in previouslyAssignedUsers)
                 {
                     var user = allUsers.FirstOrDefault(u => u.Id == assignment.UserId);
                     
                     // A user whose account is gone or whose mail is no longer among this group's
                     // members loses the assignment here.
                     if (user == null || !adMemberEmails.Contains(user.Email!, StringComparer.OrdinalIgnoreCase)) 
                     {
                         // Another group that maps this role and still holds the user keeps it:
                         // the assignment moves to that group instead.
                         ActiveDirectoryGroup? keptBy = null;
                         foreach (var other in allAdGroups.Where(g => g.Id != adGroup.Id && g.RoleMappings.Any(m => m.WsmRoleId == roleId)))
                         {
                             // Each candidate group costs another directory query; the first group
                             // that still lists the user's mail wins.
                             if (user != null && (await GetAdGroupMembers(other.ObjectGuid)).Contains(user.Email!, StringComparer.OrdinalIgnoreCase))
                             {
                                 keptBy = other;
                                 break;
                             }
                         }
                         if (keptBy != null)
                         {
                             // Example: the user left group A but is still in group B, which maps
                             // the same role; the record now names group B and the user keeps the
                             // role.
                             assignment.ActiveDirectoryGroupId = keptBy.Id;
                             continue;
                         }

                         var userRole = await db.UserRoles
                                                .FirstOrDefaultAsync(r => r.UserId == assignment.UserId && r.RoleId == roleId);

                         if (userRole != null)
                         {
                             db.UserRoles.Remove(userRole);
                         }

                         db.AdAssignRoles.Remove(assignment);
                     }
                 }
             }
         }
         
         // One save commits all additions, removals and reassignments for every group at once.
         await db.SaveChangesAsync();
     }
     
    /// <summary>
    /// Returns the mail addresses of a group's direct members, found by the group's object GUID;
    /// the list is empty when the account, password or search base is not configured, the group is
    /// not found, or no member has a mail value.
    /// </summary>
    private async Task<List<string>> GetAdGroupMembers(Guid groupGuid)
    {
        var server = string.Empty;
        var serviceAccount = string.Empty;
        var servicePassword = string.Empty;
        var defaultOu = string.Empty;
        
        var emailList = new List<string>();
        
        using (var db = _contextFactory.CreateDbContext())
        {
            var configuration = await db.PortalConfiguration.FirstOrDefaultAsync();
            serviceAccount = configuration.ForestAccount;
            servicePassword = configuration.ForestPasswordDecrypted;
            defaultOu = configuration.ForestGroupOu;
            server = configuration.PreferredDomain;
        }
        
        if (string.IsNullOrEmpty(serviceAccount) || string.IsNullOrEmpty(servicePassword) || string.IsNullOrEmpty(defaultOu))
        {
            return emailList;
        }
        
        using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        
        // SendRequest is synchronous, so the directory work runs through Task.Run and fills
        // emailList from that delegate.
        await Task.Run(() =>
        {
            using var connection = new LdapConnection(server);
            var networkCredential = new NetworkCredential(serviceAccount, servicePassword, server);

            connection.Credential = networkCredential;
            connection.AuthType = AuthType.Negotiate;

            var searchBase = defaultOu;
            
            // Each GUID byte becomes a two-digit hex escape. Example: bytes 0x01,0x2F give
            // "01-2F", then "01\2F", and the filter below becomes "(objectGUID=\01\2F)".
            var escapedGuidString = BitConverter.ToString(groupGuid.ToByteArray()).Replace("-", "\\");
            
            var searchFilter = $"(objectGUID=\\{escapedGuidString})";

            var searchAttributes = new[] { "member" };

            var searchRequest = new SearchRequest(searchBase, searchFilter, SearchScope.Subtree, searchAttributes);
            var searchResponse = (SearchResponse)connection.SendRequest(searchRequest);

            if (searchResponse.Entries.Count == 0)
            {
                return;
            }

            var groupEntry = searchResponse.Entries[0];
            
            var memberAttr = groupEntry.Attributes["member"];
            Console.WriteLine($"Group has {memberAttr?.Count ?? 0} member(s):");

            if (memberAttr != null)
            {
                // Member values may come back as strings or byte arrays, hence the conversion
                // below.
                foreach (var member in memberAttr)
                {
                    var memberDn = GetStringFromByte(member);
                    
                    // A base-scope search reads just the member's own entry; members that are not
                    // person objects, such as nested groups, return no entry and are skipped.
                    var memberSearchRequest = new SearchRequest(memberDn, "(objectClass=person)", SearchScope.Base, new[] { "mail" });
                    var memberSearchResponse = (SearchResponse)connection.SendRequest(memberSearchRequest);
                    
                    if (memberSearchResponse.Entries.Count <= 0) continue;
                    var memberEntry = memberSearchResponse.Entries[0];
                    
                    if (memberEntry.Attributes["mail"] != null)
                    {
                        // Only the first mail value of each member is kept.
                        var mail = memberEntry.Attributes["mail"][0].ToString();
                        emailList.Add(mail);
                    }
                }
            }
        }, cancellationTokenSource.Token);
        
        return emailList;
    }

     /// <summary>
     /// Turns an LDAP attribute value into a string: strings pass through, byte arrays are decoded
     /// as UTF-8 and then UTF-16, and any other type yields an empty string.
     /// </summary>
     private string GetStringFromByte(object dnObj)
     {
         var result = string.Empty;
         
         switch (dnObj)
         {
             case string dn:
                 result = dn;
                 break;
             case byte[] dnBytes:
                 try
                 {
                     result = Encoding.UTF8.GetString(dnBytes);
                 }
                 catch
                 {
                     try
                     {
                         result = Encoding.Unicode.GetString(dnBytes);
                     }
                     catch
                     {
                         return string.Empty;
                     }
                 }

                 break;
         }

         return result;
     }

    /// <summary>
    /// Replaces each filter metacharacter with a backslash and its two-digit hex code. Example:
    /// "Sales (EU)*" becomes "Sales \28EU\29\2a". Null or empty input returns an empty string.
    /// </summary>
    private static string EscapeLdapFilterValue(string value)
    {
        if (string.IsNullOrEmpty(value)) return value ?? string.Empty;

        var builder = new StringBuilder();
        foreach (var character in value)
        {
            switch (character)
            {
                case '\\':
                    builder.Append("\\5c");
                    break;
                case '*':
                    builder.Append("\\2a");
                    break;
                case '(':
                    builder.Append("\\28");
                    break;
                case ')':
                    builder.Append("\\29");
                    break;
                case '\0':
                    builder.Append("\\00");
                    break;
                default:
                    builder.Append(character);
                    break;
            }
        }

        return builder.ToString();
    }
     
    /// <summary>
    /// Updates each stored group's name from its directory cn, found by object GUID; groups not
    /// found in the directory keep their stored name.
    /// </summary>
    private async Task SyncAdGroups()
     {
         string serviceAccount;
         string servicePassword;

         string server;
         string defaultOu;
         
         using var db = _contextFactory.CreateDbContext();
         
         var adGroups = await db.AdGroups.ToListAsync();
         var configuration = await db.PortalConfiguration.FirstOrDefaultAsync();
         
         serviceAccount = configuration.ForestAccount;
         servicePassword = configuration.ForestPasswordDecrypted;
         defaultOu = configuration.ForestGroupOu;
         server = configuration.PreferredDomain;
         
         foreach (var adGroup in adGroups)
         {
             // The configured service account is set on this connection, like the other directory
             // lookups in this class.
             using var connection = new LdapConnection(server)
             {
                 Credential = new NetworkCredential(serviceAccount, servicePassword, server),
                 AuthType = AuthType.Negotiate
             };
                    
             var guidBytes = adGroup.ObjectGuid.ToByteArray();
             
             // Builds the same per-byte "\XX" escape as GetAdGroupMembers, with the leading
             // backslash included for each byte.
             var guidString = string.Concat(guidBytes.Select(b => $"\\{b:X2}"));
                    
             var searchFilter = "(objectGUID=" + guidString + ")";

             var searchRequest = new SearchRequest(defaultOu, searchFilter, SearchScope.Subtree, new[] { "cn" });
             var searchResponse = (SearchResponse)connection.SendRequest(searchRequest);

             if (searchResponse.Entries.Count > 0)
             {
                 var entry = searchResponse.Entries[0];
                        
                 var groupName = entry.Attributes["cn"]?[0]?.ToString();
                 
                 // The name is changed only when the directory gives a non-blank cn that differs
                 // from the stored one, so unchanged groups are not marked modified.
                 if (!string.IsNullOrWhiteSpace(groupName) &&  adGroup.GroupName != groupName)
                 {
                     adGroup.GroupName = groupName;
                 }
             }
         }
         
         // All renames are saved in one call after every group has been checked.
         db.SaveChanges();
     }
}
