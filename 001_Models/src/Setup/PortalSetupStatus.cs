/*
 * Setup is required until both a configuration and an administrator exist.
 */
namespace Models.Setup
{
    public sealed record PortalSetupStatus(
        bool HasConfiguration,
        bool HasAdministrator,
        string? Account,
        string? Region)
    {
        public bool RequiresSetup => !HasConfiguration || !HasAdministrator;
    }
}
