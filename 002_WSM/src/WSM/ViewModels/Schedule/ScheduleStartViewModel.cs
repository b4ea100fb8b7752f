/*
 * Form model for scheduling a bundle start. It holds bundle choices, the chosen bundle, a start
 * time, a start-all flag and the count of current scheduled starts.
 */
using System.ComponentModel.DataAnnotations;

namespace WSM.ViewModels.Schedule;

public class ScheduleStartViewModel
{
    public bool IsValidAdmin { get; set; }

    public List<Bundle> Bundles { get; set; }

    [Display(Name = "Select Bundle to Start")]
    public string BundleName { get; set; }

    [Display(Name = "Start Time")]
    [Required]
    public DateTime StartDate { get; set; }

    [Display(Name = "Start All Stopped WorkSpaces")]
    public bool StartAll { get; set; }

    [Display(Name = "Current Scheduled Starts")]
    public int NumStarts { get; set; }
}
