/*
 * Defines a portal role as a named set of boolean permission flags, marked IMustHaveTenant and
 * carrying a TenantId string. It also defines two link entities that attach a role to directories
 * and to region names through an integer RoleId foreign key. Every flag starts false, so a new
 * role grants nothing until flags are set. Each link row has its own integer key, so one role can
 * hold any number of directory or region rows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Identity;
using Models.Tenancy;

namespace Models
{
    public class PortalRole : IMustHaveTenant
    {
        /// <summary>
        /// Integer key, which RoleDirectory.RoleId and RoleRegions.RoleId point at.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Required and limited to 50 characters, so an empty name or a 51-character name fails
        /// validation.
        /// </summary>
        [StringLength(50, ErrorMessage= "Description Max Length is 50")]
        [Required]
        [Display(Name = "Role Name")]
        public string RoleName {  get; set; }

        [Display(Name = "Role AD Group")]
        [StringLength(100, ErrorMessage = "Max Length is 100")]
        public string RoleAdGroup {  get; set; }

        /// <summary>
        /// Has no StringLength, so neither validation nor Entity Framework Core sets a length limit
        /// on it.
        /// </summary>
        [Display(Name = "Role Description")]
        public string Description { get; set; }

        /// <summary>
        /// StringLength allows up to 50 characters here, and TagValue below has the same limit.
        /// </summary>
        [StringLength(50, ErrorMessage= "Description Max Length is 25")]
        public string TagName {  get; set; }
        
        [StringLength(50, ErrorMessage= "Description Max Length is 25")]
        public string TagValue {  get; set; }

        /// <summary>
        /// The explicit false equals the default for bool; like every flag below, it stays off
        /// until assigned.
        /// </summary>
        [Display(Name = "Sys Admin")]
        public bool SysAdmin {  get; set; } = false;

        [Display(Name= "Create WS")]
        public bool Create { get; set; } = false;

        [Display(Name = "Terminate WS" )]
        public bool Terminate { get; set; } = false;

        [Display(Name= "Restart WS")]
        public bool Restart { get; set; } = false;

        [Display(Name = "Restore WS")]
        public bool Restore {  get; set; } = false;

        [Display(Name = "Rebuild WS")]
        public bool Rebuild {  get; set; } = false;

        [Display(Name = "Migrate WS")]
        public bool Migrate {  get; set; } = false;

        [Display(Name = "Stop/Start WS")]
        public bool StopStart {  get; set; } = false;

        [Display(Name = "Change Compute")]
        public bool cType { get; set; } = false;

        [Display(Name = "Change Mode")]
        public bool cMode { get; set; } = false;

        [Display(Name = "Add Tags")]
        public bool Tags {  get; set; } = false;

        [Display(Name = "Change Reboot Time")]
        public bool cRebootHour {  get; set; } = false;

        [Display(Name = "Manage Apps")]
        public bool mApps { get; set; } = false;

        [Display(Name = "Manual Update")]
        public bool mUpdate { get; set; } = false;

        [Display(Name = "Manage Users")]
        public bool mUsers {  get; set; } = false;

        [Display(Name = "View Reports")]
        public bool Reports {  get; set; } = false;

        [Display(Name = "Create AD User")]
        public bool aUser { get; set; } = false;

        [Display(Name = "Import AD Users")]
        public bool iUsers { get; set; } = false;

        [Display(Name = "Stop/Start Fleet")]
        public bool StopStartFleet {  get; set; } = false;

        [Display(Name = "End Session" )]
        public bool EndSession {  get; set; } = false;

        [Display(Name = "Change Fleet")]
        public bool ChangeFleet {  get; set; } = false;

        [Display(Name = "Reset Profile")]
        public bool ResetProfile {  get; set; } = false;

        [Display(Name = "Enable/Disable User")]
        public bool EDUser {  get; set; } = false;

        [Display(Name = "View Users Menu")]
        public bool ViewUsers {  get; set; } = false;

        [Display(Name = "View Tasks")]
        public bool ViewTasks {  get; set; } = false;

        [Display(Name = "View Resources")]
        public bool ViewResources {  get; set; } = false;

        [Display(Name = "View Options")]
        public bool ViewOptions {  get; set; } = false;

        [Display(Name = "View Activity")]
        public bool ViewActivity {  get; set; } = false;

        [Display(Name = "View Dashboard")]
        public bool ViewDashboard {  get; set; } = false;

        /// <summary>
        /// No attributes, so validation does not require a tenant value.
        /// </summary>
        public string TenantId { get; set; }       
    }

    /// <summary>
    /// Links one PortalRole to one Directory by integer foreign keys. The key is Id alone, so
    /// nothing in this class stops the same pair from appearing in two rows.
    /// </summary>
    public class RoleDirectory
    {
        [Key]
        public int Id { get; set; }
        public int RoleId {  get; set; }
        public int DirectoryId {  get; set; }

        /// <summary>
        /// ForeignKey names RoleId as the column behind this navigation, so the role is found by
        /// that integer.
        /// </summary>
        [ForeignKey("RoleId")]
        public virtual PortalRole Role { get; set; }

        [ForeignKey("DirectoryId")]
        public virtual Directory Directory { get; set; }
    }

    /// <summary>
    /// Gives a role one row per allowed region name, keyed by its own Id.
    /// </summary>
    public class RoleRegions
    {
        [Key]
        public int Id { get; set; }
        public int RoleId { get; set; }
        /// <summary>
        /// Plain string with no length or Required attribute, so null or any length passes
        /// validation.
        /// </summary>
        public string Region { get; set; }

        [ForeignKey("RoleId")]
        public virtual PortalRole Role { get; set; }
    }
}
