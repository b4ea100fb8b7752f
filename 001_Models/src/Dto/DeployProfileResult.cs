namespace Models.Dto
{
    /// <summary>
    /// The deployment run started for a profile.
    /// </summary>
    public class DeployProfileResult
    {
        public Guid RunId { get; set; }
        public string ManagedInstanceId { get; set; }

        /// <summary>One SSM command per enabled package of the profile, in the order sent.</summary>
        public List<DeployProfileCommandResult> Commands { get; set; } = new List<DeployProfileCommandResult>();
    }

    /// <summary>
    /// The SSM command sent to install one package of a deployment run.
    /// </summary>
    public class DeployProfileCommandResult
    {
        public Guid PackageId { get; set; }
        public string PackageName { get; set; }
        public string CommandId { get; set; }
    }
}
