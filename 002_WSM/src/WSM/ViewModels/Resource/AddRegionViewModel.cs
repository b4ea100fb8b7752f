/*
 * Form model for adding a region. The posted fields carry validation attributes. The BindNever
 * fields are never read from the request, so the server must fill them before the view renders.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;

namespace WSM.ViewModels.Resource;

public class AddRegionViewModel
{
    /// <summary>
    /// Fails with the shown message when empty; StringLength caps the name at 50 characters.
    /// </summary>
    [Required(ErrorMessage = "Select a region.")]
    [StringLength(50)]
    public string SystemName { get; set; }

    public bool AppStreamAvailable { get; set; }

    [StringLength(50)]
    public string DrRegionName { get; set; }

    [BindNever]
    public bool MRR { get; set; }

    [BindNever]
    public string Error { get; set; }

    [BindNever]
    public List<SelectListItem> AvailableRegions { get; set; } = new();
}
