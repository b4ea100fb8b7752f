/*
 * Maps free-text OS version into a normalized OS name and a pricing OS code. BYOL switches to the
 * B-suffixed code for Windows and Rocky Linux only. Checks run in order and the first match
 * returns. Every path sets Success to true, so unrecognized text still resolves to Windows with
 * code "HW".
 */
using Models.Dto;

namespace Services.AmazonWsm.Facades
{
  public static class AmazonWorkSpaceOperatingSystemResolver
  {
    public static WorkSpaceOperatingSystemResolutionResult Resolve(string osVersion, bool? byol)
    {
      WorkSpaceOperatingSystemResolutionResult result =
          new WorkSpaceOperatingSystemResolutionResult
          {
            InputOsVersion = osVersion,
            Byol = byol
          };

      // This check runs on the raw, untrimmed input. Exact "10" or "11", or a case-sensitive
      // lowercase "server", goes straight to Windows. "Windows Server 2019" misses this check but
      // reaches the windows branch below with the same result.
      if (string.IsNullOrWhiteSpace(osVersion) || osVersion == "10" || osVersion == "11" || osVersion.Contains("server"))
      {
        result.Success = true;
        result.NormalizedOsName = "Windows";
        result.PricingOsCode = byol == true ? "HWB" : "HW";
        result.Notes = "OS version was blank. Defaulted to Windows.";
        return result;
      }

      // The later checks compare against this trimmed, lowercase copy, so they are
      // case-insensitive.
      string value = osVersion.Trim().ToLowerInvariant();

      if (value.Contains("rocky"))
      {
        result.Success = true;
        result.NormalizedOsName = "Rocky Linux";
        result.PricingOsCode = byol == true ? "HWRLB" : "HWRL";
        result.Notes = "Resolved from OsVersion.";
        return result;
      }

      // Red Hat, Ubuntu and Amazon Linux ignore byol and return the same code either way.
      if (value.Contains("red hat") || value.Contains("rhel"))
      {
        result.Success = true;
        result.NormalizedOsName = "Red Hat";
        result.PricingOsCode = "HWRH";
        result.Notes = "Resolved from OsVersion.";
        return result;
      }

      if (value.Contains("ubuntu"))
      {
        result.Success = true;
        result.NormalizedOsName = "Ubuntu";
        result.PricingOsCode = "HWU";
        result.Notes = "Resolved from OsVersion.";
        return result;
      }

      if (value.Contains("amazon linux"))
      {
        result.Success = true;
        result.NormalizedOsName = "Amazon Linux";
        result.PricingOsCode = "HWL";
        result.Notes = "Resolved from OsVersion.";
        return result;
      }

      if (value.Contains("windows"))
      {
        result.Success = true;
        result.NormalizedOsName = "Windows";
        result.PricingOsCode = byol == true ? "HWB" : "HW";
        result.Notes = "Resolved from OsVersion.";
        return result;
      }

      result.Success = true;
      result.NormalizedOsName = "Windows";
      result.PricingOsCode = "HW";
      result.Notes = "OS version not recognised. Defaulted to Windows.";
      return result;
    }
  }


}
