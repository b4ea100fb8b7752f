/*
 * Translates an AWS region name into the prefix that starts pricing usage-type codes. The input is
 * trimmed and lowercased before matching, so " US-East-1 " resolves to USE1. Blank or unlisted
 * regions return early with only Notes set and no prefix. The pricing resolver checks both Success
 * and the prefix before using the result.
 */
using Models.Dto;

namespace Services.AmazonWsm.Facades
{
  public static class AmazonWorkSpaceRegionResolver
  {
    public static WorkSpaceRegionResolutionResult Resolve(string region)
    {
      WorkSpaceRegionResolutionResult result = new WorkSpaceRegionResolutionResult
      {
        InputRegion = region
      };

      // Blank input is checked before Trim, so a null region never reaches the switch.
      if (string.IsNullOrWhiteSpace(region))
      {
        result.Notes = "Region was blank.";
        return result;
      }

      // The prefixes don't follow one pattern from the region name: eu-west-1 gives "EU" and
      // ap-southeast-3 gives "APS4". Each new region therefore needs its own explicit case.
      switch (region.Trim().ToLowerInvariant())
      {
        case "us-east-1":
          result.RegionPrefix = "USE1";
          break;
        case "us-east-2":
          result.RegionPrefix = "USE2";
          break;
        case "us-west-1":
          result.RegionPrefix = "USW1";
          break;
        case "us-west-2":
          result.RegionPrefix = "USW2";
          break;
        case "ca-central-1":
          result.RegionPrefix = "CAC1";
          break;
        case "eu-west-1":
          result.RegionPrefix = "EU";
          break;
        case "eu-west-2":
          result.RegionPrefix = "EUW2";
          break;
        case "eu-west-3":
          result.RegionPrefix = "EUW3";
          break;
        case "eu-central-1":
          result.RegionPrefix = "EUC1";
          break;
        case "eu-central-2":
          result.RegionPrefix = "EUC2";
          break;
        case "eu-north-1":
          result.RegionPrefix = "EUN1";
          break;
        case "eu-south-1":
          result.RegionPrefix = "EUS1";
          break;
        case "eu-south-2":
          result.RegionPrefix = "EUS2";
          break;
        case "ap-south-1":
          result.RegionPrefix = "APS3INDIA";
          break;
        case "ap-south-2":
          result.RegionPrefix = "APS6";
          break;
        case "ap-southeast-1":
          result.RegionPrefix = "APS1";
          break;
        case "ap-southeast-2":
          result.RegionPrefix = "APS2";
          break;
        case "ap-southeast-3":
          result.RegionPrefix = "APS4";
          break;
        case "ap-southeast-4":
          result.RegionPrefix = "APS5";
          break;
        case "ap-northeast-1":
          result.RegionPrefix = "APN1";
          break;
        case "ap-northeast-2":
          result.RegionPrefix = "APN2";
          break;
        case "ap-northeast-3":
          result.RegionPrefix = "APN3";
          break;
        case "sa-east-1":
          result.RegionPrefix = "SAE1";
          break;
        case "af-south-1":
          result.RegionPrefix = "AFS1";
          break;
        case "me-south-1":
          result.RegionPrefix = "MES1";
          break;
        case "me-central-1":
          result.RegionPrefix = "MEC1";
          break;
        // Notes quotes the original, untrimmed input.
        default:
          result.Notes = "Unsupported region '" + region + "'.";
          return result;
      }

      // This is reached only after a case has set RegionPrefix, so success always comes with a
      // non-empty prefix.
      result.Success = true;
      result.Notes = "Resolved region prefix.";
      return result;
    }
  }
}
