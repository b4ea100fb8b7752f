namespace Models.Dto
{
    /// <summary>
    /// Deploys a post-provisioning profile to one SSM managed node.
    /// </summary>
    public class DeployProfileRequest
    {
        public Guid ProfileId { get; set; }
        public string ManagedInstanceId { get; set; }
    }
}
