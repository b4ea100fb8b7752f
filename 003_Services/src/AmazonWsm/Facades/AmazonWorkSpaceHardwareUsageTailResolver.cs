/*
 * Builds the usage-type tails, the part after the region prefix, for a classic WorkSpaces bundle.
 * It first checks the bundle against a supported set. It then calls the operating system, bundle
 * family and storage variant resolvers in that order, stopping at the first failure with a note.
 * Their codes are combined into always-on and auto-stop tails. BYOL bundles use a layout with no
 * hyphen between the OS code and the family code.
 */
using System;
using System.Collections.Generic;
using Models.Dto;


namespace Services.AmazonWsm.Facades
{
  public static class AmazonWorkSpaceHardwareUsageTailResolver
  {
    /// <summary>
    /// Only these families pass. Names the family resolver knows but that are absent here, such as
    /// GRAPHICS or the G6 types, are rejected before any other resolver runs.
    /// </summary>
    private static readonly HashSet<string> ClassicBundleTypes = new(StringComparer.OrdinalIgnoreCase)
    {
      "STANDARD",
      "STANDARDPLUS",
      "PERFORMANCE",
      "PERFORMANCEPLUS",
      "VALUE",
      "VALUEPLUS",
      "POWER",
      "POWERPLUS",
      "POWERPRO",
      "POWERPROPLUS",
      "GRAPHICSPRO",
      "GENERALPURPOSE.4XLARGE",
      "GENERALPURPOSE.8XLARGE",
    };

    public static WorkSpaceHardwareUsageTailResolutionResult Resolve(
      string bundleType,
      string osVersion,
      int rootVolume,
      int userVolume,
      bool? byol)
    {



      // An exact, case-sensitive match that turns the underscore forms into the dotted names the
      // set and the family table expect.
      if (bundleType == "GENERALPURPOSE_4XLARGE")
      {
        bundleType = "GeneralPurpose.4xlarge";
      }
      else if (bundleType == "GENERALPURPOSE_8XLARGE")
      {
        bundleType = "GeneralPurpose.8xlarge";
      }

      WorkSpaceHardwareUsageTailResolutionResult result = new WorkSpaceHardwareUsageTailResolutionResult
      {
        BundleType = bundleType,
        OperatingSystemVersion = osVersion,
        RootVolume = rootVolume,
        UserVolume = userVolume,
        Byol = byol,
      };

      string normalizedBundleType = Normalize(bundleType);

      // Each failure returns early with Notes set and Success not set by this method, so the tail
      // properties stay empty.
      if (!ClassicBundleTypes.Contains(normalizedBundleType))
      {
        result.Notes = "Bundle type '" + bundleType + "' is not a supported classic family for this resolver.";
        return result;
      }

      WorkSpaceOperatingSystemResolutionResult osResult = AmazonWorkSpaceOperatingSystemResolver.Resolve(osVersion, byol);
      if (!osResult.Success || string.IsNullOrWhiteSpace(osResult.PricingOsCode))
      {
        result.Notes = "Failed to resolve operating system from '" + osVersion + "'.";
        return result;
      }

      WorkSpaceBundleFamilyResolutionResult familyResult = AmazonWorkSpaceBundleFamilyResolver.Resolve(bundleType);
      if (!familyResult.Success || string.IsNullOrWhiteSpace(familyResult.HardwareFamilyCode))
      {
        result.Notes = "Failed to resolve hardware family code from '" + bundleType + "'.";
        return result;
      }

      WorkSpaceStorageVariantResolutionResult variantResult = AmazonWorkSpaceStorageVariantResolver.Resolve(rootVolume, userVolume);
      if (!variantResult.Success)
      {
        result.Notes = variantResult.Notes;
        return result;
      }

      result.PricingOsCode = osResult.PricingOsCode;
      result.HardwareFamilyCode = familyResult.HardwareFamilyCode;
      // A VALUE bundle at 80/10 gets no suffix, so its tail is "AW-HW-5" instead of "AW-HW-5-0".
      if (variantResult.VariantSuffix == "-0" && normalizedBundleType == "VALUE")
      {
        result.VariantSuffix = null;
      }
      else
      {
        result.VariantSuffix = variantResult.VariantSuffix;
      }


      string alwaysOnMonthlyTail = string.Empty;
      string autoStopHourlyTail = string.Empty;

      HashSet<string> byolBundleTypes = new HashSet<string> { "1", "2", "3", "5", "6", "7" };

      // The BYOL layout applies only when byol is true and the family code is in this set; other
      // families use the hyphenated form below. Example: STANDARDPLUS, Windows, 80/50 with BYOL
      // gives "AW-HWB2-1" and the hourly tail "AW-HWB2". Family 1 drops its suffix and gives
      // "AW-HWB1".
      if (byol == true && byolBundleTypes.Contains(result.HardwareFamilyCode))
      {
        if (result.HardwareFamilyCode == "1")
        {
          result.VariantSuffix = "";   //  removes the variant suffix for base bundle 1 with BYOL
        }
        else if (result.HardwareFamilyCode == "8")
        {
          result.HardwareFamilyCode = "5";
          result.VariantSuffix = "";      // removes variant suffix
        }

        alwaysOnMonthlyTail = "AW-" + result.PricingOsCode + result.HardwareFamilyCode + result.VariantSuffix;
        autoStopHourlyTail = "AW-" + result.PricingOsCode + result.HardwareFamilyCode;
        if (autoStopHourlyTail.Contains("AW-HWB-8-Auto"))
        {
          autoStopHourlyTail = autoStopHourlyTail.Replace("HWB-8", "HWB5");
        }
      }
      else
      {
        // Standard form: STANDARD, Windows, 80/50 gives "AW-HW-1-1", and the hourly tail
        // "AW-HW-1".
        alwaysOnMonthlyTail = $"AW-{result.PricingOsCode}-{result.HardwareFamilyCode}{result.VariantSuffix}";
        autoStopHourlyTail = "AW-" + result.PricingOsCode + "-" + result.HardwareFamilyCode;
      }

	

      // Monthly tails extend the always-on tail, which includes the storage suffix. Hourly tails
      // extend the tail without the suffix.
      result.AlwaysOnMonthlyTail = alwaysOnMonthlyTail;
      result.AutoStopMonthlyTail = alwaysOnMonthlyTail + "-AutoStop-User";
      result.AutoStopHourlyTail = autoStopHourlyTail + "-AutoStop-Usage";
      result.StandbyMonthlyTail = alwaysOnMonthlyTail + "-AutoStop-User-Standby";
      result.StandbyHourlyTail = autoStopHourlyTail + "-AutoStop-Usage-Standby";

      result.Success = true;
      result.Notes = "Resolved classic hardware usage tails successfully.";
      return result;
    }

    private static string Normalize(string bundleType)
    {
      return (bundleType ?? string.Empty)
          .Trim()
          .Replace(" ", string.Empty)
          .ToUpperInvariant();
    }
  }
}
