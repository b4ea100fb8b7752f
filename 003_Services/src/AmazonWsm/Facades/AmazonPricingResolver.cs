/*
 * Turns a region, OS version, bundle type, storage sizes and BYOL flag into three region-prefixed
 * pricing usage-type codes. The region resolver supplies the prefix, and the hardware usage tail
 * resolver builds the tails. This code joins each prefix and tail with a hyphen. It returns null
 * if either step fails, so callers must null-check the result.
 */
using Models.Dto;

namespace Services.AmazonWsm.Facades
{
  public class UsageTypeMapping
  {
    public string Region { get; set; }
    public string Bundle { get; set; }
    public int Root { get; set; }
    public int User { get; set; }
    public string AlwaysOnMonthlyCode { get; set; }
    public string AutoStopInitialCode { get; set; }
    public string AutoStopHourlyCode { get; set; }
  }

  public static class AmazonPricingResolver
  {
    /// <summary>
    /// Example: us-east-1, "Windows 10", STANDARD, 80/50, byol false. The prefix is USE1 and the OS
    /// becomes "Windows". The codes come out as AlwaysOnMonthlyCode "USE1-AW-HW-1-1",
    /// AutoStopInitialCode "USE1-AW-HW-1-1-AutoStop-User" and AutoStopHourlyCode
    /// "USE1-AW-HW-1-AutoStop-Usage".
    /// </summary>
    public static UsageTypeMapping ResolveUsageTypeMapping(string region, string osVersion, string bundleType, int rootVolume, int userVolume, bool? byol)
    {
      WorkSpaceRegionResolutionResult regionResult = AmazonWorkSpaceRegionResolver.Resolve(region);
      if (!regionResult.Success || string.IsNullOrWhiteSpace(regionResult.RegionPrefix))
      {
        return null;
      }

      // The branches run in order and the first match wins, so text containing both "Windows" and
      // "19" becomes "Windows Server 2019" before the plain "Windows" check. Text that matches no
      // branch is passed on unchanged.
      if (osVersion == null)
      {
        osVersion = "Windows";
      }
      else if (osVersion.Contains("Windows", System.StringComparison.OrdinalIgnoreCase) && osVersion.Contains("19", System.StringComparison.OrdinalIgnoreCase))
      {
        osVersion = "Windows Server 2019";
      }
      else if (osVersion.Contains("Windows", System.StringComparison.OrdinalIgnoreCase))
      {
        osVersion = "Windows";
      }
      else if (osVersion.Contains("10", System.StringComparison.OrdinalIgnoreCase))
      {
        osVersion = "Windows";
      }
      else if (osVersion.Contains("11", System.StringComparison.OrdinalIgnoreCase))
      {
        osVersion = "Windows";
      }

      WorkSpaceHardwareUsageTailResolutionResult usageResult =
          AmazonWorkSpaceHardwareUsageTailResolver.Resolve(
              bundleType,
              osVersion,
              rootVolume,
              userVolume,
              byol);

      if (!usageResult.Success)
      {
        return null;
      }

      // Region, Bundle, Root and User echo the raw inputs, not the normalized values used to build
      // the codes.
      return new UsageTypeMapping
      {
        Region = region,
        Bundle = bundleType,
        Root = rootVolume,
        User = userVolume,

        AlwaysOnMonthlyCode =
            $"{regionResult.RegionPrefix}-{usageResult.AlwaysOnMonthlyTail}",

        AutoStopInitialCode =
            $"{regionResult.RegionPrefix}-{usageResult.AutoStopMonthlyTail}",

        AutoStopHourlyCode =
            $"{regionResult.RegionPrefix}-{usageResult.AutoStopHourlyTail}",
      };
    }
  }

}
