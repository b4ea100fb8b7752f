using Services.Entra;

namespace Services;

public class TestService
{
    private readonly IGraphGroupService _graphGroupService;

    /// <summary>
    /// Initializes TestService with the graph group service.
    /// </summary>
    /// <param name="graphGroupService">Service for Entra ID group operations</param>
    public TestService(IGraphGroupService graphGroupService)
    {
        _graphGroupService = graphGroupService;
    }

    /// <summary>
    /// Removes a user from an Entra ID security group.
    /// </summary>
    public async Task RemoveUserFromEntraGroup(string email, string groupName)
    {
        // Group and user are resolved to directory ids first, because the removal call takes ids.
        // The user id is passed first, then the group id.
        var group = await _graphGroupService.GetGroupByNameAsync(groupName);

        var user = await _graphGroupService.GetUserByEmail(email);
        await _graphGroupService.RemoveGroupMembersAsync(
            user.Id!,
            group.Id!);
    }
}
