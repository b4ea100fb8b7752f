/*
 * A positional record compared by value, holding a workspace's connection state, running mode and
 * region.
 */
namespace Models.Dto
{
    public record WorkspaceRebootState(
        int WorkSpaceDirectoryId,
        string WorkSpId,
        string ConnectionState,
        string RunningMode,
        string Region
        );
}
