using Models;

namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// The Active Directory section of the settings page. Forest selects between the multi-domain
    /// fields (Forest*, PreferredDomain) and the single-domain ones (ADUser, NetBiosName, FQDN,
    /// DefaultUserOU).
    /// </summary>
    public class ActiveDirectoryViewModel
    {
        public bool Forest { get; set; }
        public string ADUser { get; set; }
        public string ADPwdDecrypted { get; set; }
        public string NetBiosName { get; set; }
        public string FQDN { get; set; }
        public string DefaultUserOU { get; set; }
        public bool DisableDeleteComputerObject { get; set; }
        public bool DisableLDAPs { get; set; }
        public string ForestAccount { get; set; }
        public string ForestPasswordDecrypted { get; set; }
        public string ForestGroupOu { get; set; }
        public string PreferredDomain { get; set; }
        public bool EnableAdGroupSync { get; set; }
        public bool UpdateComputerDescription { get; set; }
        public List<DirectoryAccount> Domains { get; set; }
    }
}
