/*
 * An init-only pair: a workspace id and an optional username.
 */
namespace Models.Dto
{
    public sealed class WorkspaceIdentityDto
    {
        public string WorkSpId { get; init; } = default!;
        public string? Username { get; init; }
    }
}
