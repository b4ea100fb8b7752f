namespace Models.Dto
{
    /// <summary>
    /// The deployment run started for a profile.
    /// </summary>
    public class DeployProfileResult
    {
        public Guid RunId { get; set; }
        public string ManagedInstanceId { get; set; }
    }
}
