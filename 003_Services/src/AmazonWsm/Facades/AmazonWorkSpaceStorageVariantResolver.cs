/*
 * Maps a root and user volume pair to the storage variant suffix used in usage-type codes. Only
 * four exact pairs are accepted; any other pair fails with a null suffix and a note naming both
 * sizes.
 */
using Models.Dto;

namespace Services.AmazonWsm.Facades
{
  public static class AmazonWorkSpaceStorageVariantResolver
  {
    public static WorkSpaceStorageVariantResolutionResult Resolve(int rootVolume, int userVolume)
    {
      WorkSpaceStorageVariantResolutionResult result =
          new WorkSpaceStorageVariantResolutionResult
          {
            RootVolume = rootVolume,
            UserVolume = userVolume
          };

      // Pairs are matched exactly, so 80/20 or 100/10 are rejected rather than rounded.
      if (rootVolume == 80 && userVolume == 10)
      {
        result.Success = true;
        result.VariantSuffix = "-0";
        result.Notes = "Resolved to 80/10 storage variant.";
        return result;
      }

      if (rootVolume == 80 && userVolume == 50)
      {
        result.Success = true;
        result.VariantSuffix = "-1";
        result.Notes = "Resolved to 80/50 storage variant.";
        return result;
      }

      if (rootVolume == 80 && userVolume == 100)
      {
        result.Success = true;
        result.VariantSuffix = "-2";
        result.Notes = "Resolved to 80/100 storage variant.";
        return result;
      }

      // 175/100 succeeds with an empty suffix rather than null, so the tail gets no variant
      // segment. Callers must test Success, not the suffix, to detect failure.
      if (rootVolume == 175 && userVolume == 100)
      {
        result.Success = true;
        result.VariantSuffix = string.Empty;
        result.Notes = "Resolved to 175/100 storage variant.";
        return result;
      }

      result.Success = false;
      result.VariantSuffix = null;
      result.Notes = $"Unsupported storage combination Root={rootVolume}, User={userVolume}.";
      return result;
    }
  }


}
