/*
 * Describes a WorkSpaces bundle for display and editing, with string-length validation on most
 * text fields and two computed, unmapped properties that build display text from Name, AccountId,
 * Region and Description.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models.Dto;

public class BundleDto
{
    public int Id { get; set; }

    [StringLength(50, ErrorMessage = "Description Max Length is 25")]
    public string BundleId { get; set; }

    [StringLength(50, ErrorMessage = "Description Max Length is 25")]
    public string ComputeType { get; set; }

    [StringLength(500, ErrorMessage = "Description Max Length is 500")]
    public string Description { get; set; }

    [StringLength(100, ErrorMessage = "Description Max Length is 100")]
    public string Name { get; set; }

    [StringLength(50, ErrorMessage = "Description Max Length is 50")]
    public string Owner { get; set; }

    [StringLength(50, ErrorMessage = "Description Max Length is 50")]
    public string Region { get; set; }

    public DateTime UpdateTime { get; set; }
    [StringLength(50, ErrorMessage = "Description Max Length is 50")]
    public string ImageId { get; set; }

    public DateTime? LastUpdated { get; set; }

    [Display(Name = "WorkSpaces")]
    public int? NumberInUse { get; set; }

    [StringLength(50, ErrorMessage = "Description Max Length is 50")]
    public string RootStorage { get; set; }

    [StringLength(50, ErrorMessage = "Description Max Length is 50")]
    public string UserStorage { get; set; }

    [StringLength(20, ErrorMessage = "Description Max Length is 20")]
    public string AccountId { get; set; }

    public bool Byol { get; set; }

    /// <summary>
    /// Joins with " | "; a null part becomes empty, e.g. Name "Standard", AccountId "123", Region
    /// "eu-west-1" give "Standard | 123 | eu-west-1".
    /// </summary>
    [NotMapped]
    public string Information => Name + " | " + AccountId + " | " + Region;

    [NotMapped]
    public string DisplayName
    {
        get
        {
            if (Description.Contains("PCoIP"))
            {
                return $"PCoIP {Name}";
            }

            if (Description.Contains("WSP"))
            {
                return $"WSP {Name}";
            }

            return Name;
        }
    }
}
