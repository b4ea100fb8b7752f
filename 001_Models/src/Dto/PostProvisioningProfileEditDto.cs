/*
 * Edit form for a profile that groups packages. The name is required, the description is optional,
 * and both are length-capped; the enabled flag starts true. SelectedPackageIds holds the user's
 * choice, and PackageOptions supplies the items used to render the select list.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Models.Dto
{
    public class PostProvisioningProfileEditDto : IValidatableObject
    {
        public Guid? Id { get; set; }

        [Required, StringLength(200)]
        public string Name { get; set; }

        [StringLength(500)]
        public string? Description { get; set; }

        public bool IsEnabled { get; set; } = true;

        // This is what the user selects
        public List<Guid> SelectedPackageIds { get; set; } = new();

        // This is how the select list is rendered
        public List<SelectListItem> PackageOptions { get; set; } = new();

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // A null list and an empty list both fail with one error. Duplicate ids are not
            // checked.
            if (SelectedPackageIds == null || SelectedPackageIds.Count == 0)
            {
                yield return new ValidationResult(
                    "Select at least one package.",
                    new[] { nameof(SelectedPackageIds) });
            }
        }
    }
}
