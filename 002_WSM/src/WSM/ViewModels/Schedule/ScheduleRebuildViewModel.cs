/*
 * Form model for scheduling a bundle rebuild. It holds the bundles to choose from, the chosen
 * bundle name, an optional rebuild time, an override flag and the count of current scheduled
 * rebuilds.
 */
using System.ComponentModel.DataAnnotations;

namespace WSM.ViewModels.Schedule;

public class ScheduleRebuildViewModel
{
    public bool IsValidAdmin { get; set; }

    public List<Bundle> Bundles { get; set; }

    [Display(Name = "Select Bundle to Rebuild")]
    public string BundleName { get; set; }

    [Display(Name = "Use Specified Rebuild Time")]
    public bool SpecifiedTime { get; set; }

    /// <summary>
    /// DataType.Time renders this as a time input; being nullable, it can stay unset.
    /// </summary>
    [Display(Name = "Specified Rebuild Time")]
    [DataType(DataType.Time)]
    public TimeSpan? RebuildTime { get; set; }

    [Display(Name = "Over-Ride No Rebuild Tag")]
    public bool OverRideNoRebuild { get; set; }

    [Display(Name = "Current Scheduled Rebuilds")]
    public int NumStarts { get; set; }

}
