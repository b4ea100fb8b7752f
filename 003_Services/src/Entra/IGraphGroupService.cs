/*
 * Declares Microsoft Graph group operations: list or find groups, find a user, remove members, and
 * list members as ADUser objects.
 */
using Microsoft.Graph.Models;
using Models.Dto;

namespace Services.Entra;

public interface IGraphGroupService {
    Task<List<Group>> GetAllGroupsAsync();
    Task<User> GetUserByEmail(string samAccount);
    Task<Group> GetGroupByNameAsync(string groupName);
    Task RemoveGroupMembersAsync(string userId, string groupId);
    Task<List<ADUser>> GetGroupMembersAsync(string groupId, string directoryId);
}
