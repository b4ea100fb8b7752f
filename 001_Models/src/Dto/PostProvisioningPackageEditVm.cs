/*
 * Edit form for one package: attributes require the core fields and cap lengths, and Validate adds
 * rules that depend on the chosen installer type and detection mode. Validate is an iterator that
 * yields one ValidationResult per failed rule, each tied to one property name so the message can
 * sit beside that field. It does not stop at the first failure, so several errors can come back
 * together. A new instance starts as an enabled EXE package with "/S" silent args and file path
 * detection. The two option lists carry no attributes and take no part in validation.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace Models.Dto
{
    public class PostProvisioningPackageEditVm : IValidatableObject
    {
        public Guid? Id { get; set; }

        [Required, StringLength(200)]
        public string Name { get; set; }

        [Required, StringLength(50)]
        public string Version { get; set; }

        [Required, StringLength(200)]
        public string BucketName { get; set; }

        [Required, StringLength(1024)]
        public string ObjectKey { get; set; }

        [Required]
        public InstallerTypeVm InstallerType { get; set; } = InstallerTypeVm.EXE;

        [StringLength(200)]
        public string? SilentArgs { get; set; } = "/S";

        [StringLength(200)]
        public string? MsiArgs { get; set; } = "/norestart";

        [Required]
        public DetectModeVm DetectMode { get; set; } = DetectModeVm.FilePath;

        /// <summary>
        /// Checked by Validate only when DetectMode is FilePath; the other detection fields are
        /// likewise checked only for their own mode.
        /// </summary>
        [StringLength(1024)]
        public string? DetectFilePath { get; set; }

        [StringLength(64)]
        public string? DetectMsiProductCode { get; set; }

        [StringLength(512)]
        public string? DetectRegPath { get; set; }

        [StringLength(256)]
        public string? DetectRegName { get; set; }

        [StringLength(512)]
        public string? DetectRegExpected { get; set; }

        /// <summary>
        /// Optional: empty or whitespace skips the hash check in Validate.
        /// </summary>
        [StringLength(64)]
        public string? ExpectedSha256 { get; set; }

        public bool IsEnabled { get; set; } = true;

        public IReadOnlyList<string> InstallerTypeOptions { get; set; } = Array.Empty<string>();
        public IReadOnlyList<string> DetectModeOptions { get; set; } = Array.Empty<string>();

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // EXE rejects null, empty or whitespace SilentArgs. MSI rejects only null MsiArgs, so
            // "" passes. Any other installer type skips both checks.
            if (InstallerType == InstallerTypeVm.EXE)
            {
                // EXE installers require explicit silent args
                if (string.IsNullOrWhiteSpace(SilentArgs))
                {
                    yield return new ValidationResult("SilentArgs is required when InstallerType is EXE.", new[] { nameof(SilentArgs) });
                }
            }
            else if (InstallerType == InstallerTypeVm.MSI)
            {
                // MSI installers may have optional args, but allow empty string explicitly if desired
                if (MsiArgs is null)
                {
                    yield return new ValidationResult("MsiArgs must be provided (can be empty) when InstallerType is MSI.", new[] { nameof(MsiArgs) });
                }
            }

            // Only the fields of the selected mode are checked; a mode value outside these three
            // cases adds no error.
            switch (DetectMode)
            {
                case DetectModeVm.FilePath:
                    if (string.IsNullOrWhiteSpace(DetectFilePath))
                    {
                        yield return new ValidationResult("DetectFilePath is required when DetectMode is FilePath.", new[] { nameof(DetectFilePath) });
                    }
                    break;

                case DetectModeVm.MsiProductCode:
                    if (string.IsNullOrWhiteSpace(DetectMsiProductCode))
                    {
                        yield return new ValidationResult("DetectMsiProductCode is required when DetectMode is MsiProductCode.", new[] { nameof(DetectMsiProductCode) });
                    }
                    else
                    {
                        // Expecting a GUID in format "{XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}"
                        var pattern = @"^\{[0-9A-Fa-f]{8}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{12}\}$";
                        // Trimmed first, so surrounding spaces are allowed, but the braces are
                        // required. "{12345678-ABCD-1234-abcd-1234567890AB}" passes; the same text
                        // without braces fails.
                        if (!Regex.IsMatch(DetectMsiProductCode.Trim(), pattern))
                        {
                            yield return new ValidationResult("DetectMsiProductCode must be in the format {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}.", new[] { nameof(DetectMsiProductCode) });
                        }
                    }
                    break;

                // Path and name are checked separately, so both errors can be reported at once.
                // DetectRegExpected stays optional.
                case DetectModeVm.RegistryValue:
                    if (string.IsNullOrWhiteSpace(DetectRegPath))
                    {
                        yield return new ValidationResult("DetectRegPath is required when DetectMode is RegistryValue.", new[] { nameof(DetectRegPath) });
                    }
                    if (string.IsNullOrWhiteSpace(DetectRegName))
                    {
                        yield return new ValidationResult("DetectRegName is required when DetectMode is RegistryValue.", new[] { nameof(DetectRegName) });
                    }
                    break;
            }

            // Validate ExpectedSha256 when provided: should be 64 hex characters
            if (!string.IsNullOrWhiteSpace(ExpectedSha256))
            {
                // \A and \z anchor the whole trimmed string, so any non-hex character fails. A
                // 63-character value also fails.
                if (!Regex.IsMatch(ExpectedSha256.Trim(), "\\A[0-9a-fA-F]{64}\\z"))
                {
                    yield return new ValidationResult("ExpectedSha256 must be 64 hex characters.", new[] { nameof(ExpectedSha256) });
                }
            }

            // Validate ObjectKey format (basic check)
            if (!string.IsNullOrWhiteSpace(ObjectKey))
            {
                // Only a leading slash is rejected. A null or blank key is left to the Required
                // attribute.
                if (ObjectKey.StartsWith("/", StringComparison.Ordinal))
                {
                    yield return new ValidationResult("ObjectKey should not start with '/'. Use a key like apps/app/1.0/setup.exe", new[] { nameof(ObjectKey) });
                }
            }
        }
    }
}
