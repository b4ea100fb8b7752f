namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// One AWS account as added or edited on the settings page. RoleToAssume maps to
    /// AWSAccount.RoleToAssum; COVersions lists the cost optimizer versions offered.
    /// </summary>
    public class EditAccountViewModel
    {
        public int Id { get; set; }
        public string AccountId { get; set; }
        public string AliasName { get; set; }
        public bool ADIntegrated { get; set; }
        public bool MasterAccount { get; set; }
        public string DefaultRegion { get; set; }
        public string RoleToAssume { get; set; }
        public bool WorkSpaces { get; set; }
        public bool AppStream { get; set; }
        public string AppStreamBucket { get; set; }
        public string AppStreamSettings { get; set; }
        public string AppStreamGrpContext { get; set; }
        public string CostBucket { get; set; }
        public bool CostOptimizer { get; set; }
        public string COVersion { get; set; }
        public List<string> COVersions { get; set; }
        public bool DryRun { get; set; }
        public string LogGroup { get; set; }
    }
}
