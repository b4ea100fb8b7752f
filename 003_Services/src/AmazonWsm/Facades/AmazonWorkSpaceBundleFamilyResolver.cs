/*
 * Maps a WorkSpaces bundle type name to the hardware family code used in pricing usage types, and
 * reports success or a reason in a result object. The input is normalized before a
 * case-insensitive dictionary lookup, so "Graphics Pro" and "graphicspro" both resolve to "12".
 */
using System;
using System.Collections.Generic;
using Models.Dto;

namespace Services.AmazonWsm.Facades
{
  public static class AmazonWorkSpaceBundleFamilyResolver
  {
    /// <summary>
    /// Codes are strings: classic bundles map to numbers, newer ones to composite codes such as
    /// "GP-4xlarge". GRAPHICS and GRAPHICSPRO share code 12.
    /// </summary>
    private static readonly Dictionary<string, string> BundleFamilyCodes = new(StringComparer.OrdinalIgnoreCase)
    {
      { "STANDARD", "1" },
      { "STANDARDPLUS", "2" },
      { "PERFORMANCE", "3" },
      { "PERFORMANCEPLUS", "4" },
      { "VALUE", "5" },
      { "VALUEPLUS", "6" },
      { "POWER", "8" },
      { "POWERPLUS", "9" },
      { "POWERPRO", "10" },
      { "POWERPROPLUS", "11" },
      { "GRAPHICSPRO", "12" },
      { "GRAPHICS", "12" },

      { "GENERALPURPOSE.4XLARGE", "GP-4xlarge" },
      { "GENERALPURPOSE.8XLARGE", "GP-8xlarge" },

      { "GRAPHICS.G4DN", "GFX-G4DN" },

      { "GRAPHICS.G6.16XLARGE", "G6-16xlarge" },
      { "GRAPHICS.G6.2XLARGE", "G6-2xlarge" },
      { "GRAPHICS.G6.4XLARGE", "G6-4xlarge" },
      { "GRAPHICS.G6.XLARGE", "G6-xlarge" },
      { "GRAPHICS.G6F.2XLARGE", "G6f-2xlarge" },
      { "GRAPHICS.G6F.4XLARGE", "G6f-4xlarge" },
      { "GRAPHICS.G6F.LARGE", "G6f-large" },
    };

    public static WorkSpaceBundleFamilyResolutionResult Resolve(string bundleType)
    {
      WorkSpaceBundleFamilyResolutionResult result = new WorkSpaceBundleFamilyResolutionResult
      {
        InputBundleType = bundleType
      };

      // Blank or whitespace input fails early, and NormalizedBundleType stays unset.
      if (string.IsNullOrWhiteSpace(bundleType))
      {
        result.Success = false;
        result.Notes = "Bundle type was blank.";
        return result;
      }

      string normalized = Normalize(bundleType);
      result.NormalizedBundleType = normalized;

      if (BundleFamilyCodes.TryGetValue(normalized, out string familyCode))
      {
        result.Success = true;
        result.HardwareFamilyCode = familyCode;
        result.Notes = "Resolved bundle family code.";
        return result;
      }

      // Unknown names fail, and Notes quotes the original, un-normalized text.
      result.Success = false;
      result.Notes = "Bundle type '" + bundleType + "' is not yet mapped.";
      return result;
    }

    /// <summary>
    /// Removes every space, not just those at the edges, and uppercases with the invariant culture
    /// so lookups don't depend on the current culture.
    /// </summary>
    private static string Normalize(string bundleType)
    {
      return (bundleType ?? string.Empty)
          .Trim()
          .Replace(" ", string.Empty)
          .ToUpperInvariant();
    }
  }
}
