using Amazon.KeyManagementService.Model;
using Directory = Models.Directory;

namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// One directory's domain account as added or edited. WSDirectoryOu is the computer OU read from
    /// AWS; Keys is filled only when custom KMS keys are in use.
    /// </summary>
    public class EditDomainViewModel
    {
        public int Id { get; set; }
        public string DirectoryId { get; set; }
        public string Domain { get; set; }
        public string NetBios { get; set; }
        public string Account { get; set; }
        public string Password { get; set; }
        public bool ADIntegrated { get; set; }
        public string DefaultOu { get; set; }
        public string WSDirectoryOu { get; set; }
        public string KMSKey { get; set; }
        public bool UseCustomKMSKey { get; set; }
        public List<AliasListEntry> Keys { get; set; }
        public List<Directory> Directories { get; set; }
    }
}
