/*
 * Plain transfer object for one package. It holds where its installer is stored, which arguments
 * run it, how to detect that it is installed, its expected hash, an enabled flag, and created and
 * updated times. It has no validation attributes, so enum names and other text arrive unchecked.
 */
namespace Models.Dto
{
    /// <summary>
    /// A post-provisioning package. InstallerType and DetectMode hold the enum names.
    /// </summary>
    public class PostProvisioningPackageDto
    {
        public Guid Id { get; set; }
        public string AccountId { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }

        public string InstallerType { get; set; }
        public string BucketName { get; set; }
        public string ObjectKey { get; set; }
        public string SilentArgs { get; set; }
        public string MsiArgs { get; set; }

        public string DetectMode { get; set; }
        public string DetectFilePath { get; set; }
        public string DetectMsiProductCode { get; set; }
        public string DetectRegPath { get; set; }
        public string DetectRegName { get; set; }
        public string DetectRegExpected { get; set; }

        public string ExpectedSha256 { get; set; }
        public bool IsEnabled { get; set; }

        public DateTime CreatedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
