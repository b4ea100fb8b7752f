/*
 * Finds the stored pricing row for a usage-type code that is in effect on a given date, which
 * defaults to the current UTC time. Resolve tries up to four queries in order: the exact code with
 * the BYOL filter, the code without its storage variant with the filter, then both again without
 * the filter. It returns the first row found, with a note saying which step matched.
 */
using System;
using System.Linq;
using Models.Context;
using Models.Dto;

namespace Services.AmazonWsm.Facades
{
  public static class AmazonWorkSpacePricingLineResolver
  {
    public static WorkSpacePricingLineResolutionResult Resolve(
        WsmContext db,
        string usageTypeCode,
        bool? byol,
        DateTime? effectiveDate = null)
    {
      WorkSpacePricingLineResolutionResult result = new WorkSpacePricingLineResolutionResult
      {
        UsageTypeCode = usageTypeCode,
        EffectiveDate = effectiveDate
      };

      // A null context or blank code returns without querying, and Success is not set here.
      if (db == null)
      {
        result.Notes = "Database context was null.";
        return result;
      }

      if (string.IsNullOrWhiteSpace(usageTypeCode))
      {
        result.Notes = "UsageType code was blank.";
        return result;
      }

      DateTime asOfDate = effectiveDate ?? DateTime.UtcNow;

      Models.WorkSpacePrice match = QueryPricingLine(db, usageTypeCode, byol, asOfDate);

      if (match != null)
      {
        result.Success = true;
        result.PricingLine = match;
        result.Notes = $"Exact match with BYOL={byol}.";
        return result;
      }

      string variantlessUsageType = RemoveVariantSegment(usageTypeCode);

      // The variantless steps run only when removing the variant changed the code, which avoids
      // repeating the same query.
      if (!string.Equals(variantlessUsageType, usageTypeCode, StringComparison.OrdinalIgnoreCase))
      {
        match = QueryPricingLine(db, variantlessUsageType, byol, asOfDate);

        if (match != null)
        {
          result.Success = true;
          result.PricingLine = match;
          result.Notes = $"Variantless fallback match '{variantlessUsageType}' with BYOL={byol}.";
          return result;
        }
      }

      // When byol is null, this repeats the first query, because a null byol adds no filter.
      match = QueryPricingLine(db, usageTypeCode, null, asOfDate);

      if (match != null)
      {
        result.Success = true;
        result.PricingLine = match;
        result.Notes = "Exact match ignoring BYOL for '" + usageTypeCode + "'.";
        return result;
      }

      if (!string.Equals(variantlessUsageType, usageTypeCode, StringComparison.OrdinalIgnoreCase))
      {
        match = QueryPricingLine(db, variantlessUsageType, null, asOfDate);

        if (match != null)
        {
          result.Success = true;
          result.PricingLine = match;
          result.Notes = "Variantless fallback ignoring BYOL for '" + variantlessUsageType + "'.";
          return result;
        }
      }

      result.Notes =
          $"No WorkSpacePricing row found for UsageType '{usageTypeCode}' " +
          $"on or before '{asOfDate:yyyy-MM-dd HH:mm:ss}' with BYOL={byol}.";

      return result;
    }

    /// <summary>
    /// Rewrites codes containing "AW-HWB-8" or "AW-HWB-10" to the "HWB5" and "HWB6" forms before
    /// querying.
    /// </summary>
    private static Models.WorkSpacePrice QueryPricingLine(
    WsmContext db,
    string usageTypeCode,
    bool? byol,
    DateTime asOfDate)
    {
      if (usageTypeCode != null && usageTypeCode.Contains("AW-HWB-8"))
      {
        usageTypeCode = usageTypeCode.Replace("HWB-8", "HWB5");
      }



      if (usageTypeCode != null && usageTypeCode.Contains("AW-HWB-10"))
      {
        usageTypeCode = usageTypeCode.Replace("HWB-10", "HWB6");
      }



      IQueryable<Models.WorkSpacePrice> query = db.WorkSpacePricing
          .Where(x => x.EffectiveDate <= asOfDate && x.UsageType == usageTypeCode);

      if (byol.HasValue)
      {
        query = query.Where(x => x.Byol == byol.Value);
      }

      // Picks the newest row in effect on or before asOfDate; rows with the same date are settled
      // by the highest Id.
      return query
          .OrderByDescending(x => x.EffectiveDate)
          .ThenByDescending(x => x.Id)
          .FirstOrDefault();
    }

    /// <summary>
    /// Drops the fifth hyphen-separated segment when it is 0 to 3. "USE1-AW-HW-2-1-AutoStop-User"
    /// becomes "USE1-AW-HW-2-AutoStop-User". "USE1-AW-HWB2-1" has only four segments and is
    /// returned unchanged, as is "USE1-AW-HW-GP-4xlarge-1", whose fifth segment is "4xlarge".
    /// </summary>
    private static string RemoveVariantSegment(string usageType)
    {
      if (string.IsNullOrWhiteSpace(usageType))
      {
        return usageType;
      }

      string[] parts = usageType.Split('-');

      if (parts.Length < 5)
      {
        return usageType;
      }

      if (parts[4] != "0" && parts[4] != "1" && parts[4] != "2" && parts[4] != "3")
      {
        return usageType;
      }

      return string.Join("-", parts.Take(4).Concat(parts.Skip(5)));
    }
  }
}
