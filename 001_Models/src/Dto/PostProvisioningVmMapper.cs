/*
 * Turns a package edit model into the name-to-value map used for a parameter preview, with one
 * string entry per field.
 */
using System;

namespace Models.Dto
{
    public static class PostProvisioningVmMapper
    {

        /// <summary>
        /// Null args fall back to the same defaults the edit model starts with ("/S",
        /// "/norestart"). Null detection and hash fields become "". Enums become their names, so
        /// DetectModeVm.FilePath gives "FilePath". BucketName and ObjectKey pass through with no
        /// fallback.
        /// </summary>
        public static Dictionary<string, string> ToSsmParameterPreview(PostProvisioningPackageEditVm vm)
        {
            // Keys must match your SSM document parameter names (case-sensitive).
            // We use nullable-safe projection but produce non-null strings.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["BucketName"] = vm.BucketName,
                ["ObjectKey"] = vm.ObjectKey,

                ["InstallerType"] = vm.InstallerType.ToString(),
                ["SilentArgs"] = vm.SilentArgs ?? "/S",
                ["MsiArgs"] = vm.MsiArgs ?? "/norestart",

                ["DetectMode"] = vm.DetectMode.ToString(),
                ["DetectFilePath"] = vm.DetectFilePath ?? "",
                ["DetectMsiProductCode"] = vm.DetectMsiProductCode ?? "",
                ["DetectRegPath"] = vm.DetectRegPath ?? "",
                ["DetectRegName"] = vm.DetectRegName ?? "",
                ["DetectRegExpected"] = vm.DetectRegExpected ?? "",

                ["ExpectedSha256"] = vm.ExpectedSha256 ?? ""
            };
        }
    }
}
