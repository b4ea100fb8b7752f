using Microsoft.AspNetCore.Mvc.Rendering;

namespace WSM.ViewModels.AppStream;

/// <summary>
/// One AppStream fleet as edited. Timeouts and durations are in seconds. Instance type, image and
/// maximum user duration change only while the fleet is stopped.
/// </summary>
public class EditFleetViewModel
{
    public string FleetName { get; set; }

    public string Account { get; set; }

    public string Region { get; set; }

    public string FleetDisplayName { get; set; }

    public string FleetDescription { get; set; }

    public string FleetImageName { get; set; }

    public string FleetImageArn { get; set; }

    public string InstanceType { get; set; }

    public string Status { get; set; }

    public int? DesiredInstances { get; set; }

    public int DisconnectTimeout { get; set; }

    public int IdleDisconnectTimeout { get; set; }

    public int MaxUserDuration { get; set; }

    public List<SelectListItem> InstanceTypeList { get; set; }

    public List<Amazon.AppStream.Model.Image> ImageList { get; set; }
}
