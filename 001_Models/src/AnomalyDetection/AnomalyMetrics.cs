/*
 * Holds metric names as string constants, so callers compare against or store one shared value
 * instead of repeating literals.
 */
using System.ComponentModel.DataAnnotations;

namespace Models.AnomalyDetection;
public class AnomalyMetrics
{
    [MaxLength(50)]
    public const string Cpu = "cpu";

    [MaxLength(50)]
    public const string Ram = "ram";

    [MaxLength(50)]
    public const string RootFreeGb = "root_free_gb";

    [MaxLength(50)]
    public const string UserFreeGb = "user_free_gb";

    /// <summary>
    /// These three values are PascalCase, unlike the lowercase snake_case names above, so string
    /// comparisons must match that casing exactly.
    /// </summary>
    [MaxLength(50)]
    public const string DiskUsedPct = "DiskUsedPct";

    [MaxLength(50)]
    public const string DiskReadBytes = "DiskReadBytes";

    [MaxLength(50)]
    public const string DiskWriteBytes = "DiskWriteBytes";

    [MaxLength(50)]
    public const string Disk = "disk";
}
