/*
 * Describes one directory per tenant: its identifiers, region, account, two subnets, standby
 * pairing and accelerator options. Three read-only properties derive values without storing them.
 * FreeIps adds the two subnets' free-address counts, and DisplayName and DisplayNameAlt build a
 * label that prefers the alias over the name. Every string carries a validation length limit, from
 * 20 characters for AccountId up to 350 for DirectoryOU.
 */
using Models.Tenancy;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    public class Directory : IMustHaveTenant
    {
        [Key]
        public int Id { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string DirectoryId { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string DirectoryName { get; set; }

        [Display(Name = "Directory Alias")]
        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string DirectoryAlias { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string DirectoryCode { get; set; }

        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string DirectoryType { get; set; }
        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string DirectoryRegion { get; set; }

        public DateTime UpdateTime { get; set; }

        [Display(Name = "Account")]
        [StringLength(20, ErrorMessage = "Description Max Length is 20")]
        public string AccountId { get; set; }

        [Display(Name = "Subnet 1")]
        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string Subnet1 { get; set; }

        [Display(Name = "Subnet 2")]
        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string Subnet2 { get; set; }

        [Display(Name = "WorkSpaces")]
        public int? WorkSpaces { get; set; }

        [Display(Name = "Subnet 1 available IP's")]
        public int? Subnet1FreeIp { get; set; }

        [Display(Name = "Subnet 2 available IP's")]
        public int? Subnet2FreeIp { get; set; }

        /// <summary>
        /// Each missing count is treated as zero, so the sum is never null despite the int? type;
        /// for example, Subnet1FreeIp 12 and Subnet2FreeIp null give 12, and both null give 0.
        /// </summary>
        [Display(Name = "Available IP's")]
        public int? FreeIps { get { return (Subnet1FreeIp.HasValue ? Subnet1FreeIp.Value : 0) + (Subnet2FreeIp.HasValue ? Subnet2FreeIp.Value : 0); } }

        [Display(Name = "Directoru OU")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string DirectoryOU { get; set; }

        /// <summary>
        /// Capped at 25 characters, shorter than the 50 allowed for DirectoryId.
        /// </summary>
        [Display(Name = "Standby Directory Id")]
        [StringLength(25, ErrorMessage = "Description Max Length is 25")]
        public string StandByDirectoryId { get; set; }

        /// <summary>
        /// Stored independently of StandByDirectoryId; nothing in this class requires one when the
        /// other is set.
        /// </summary>
        public bool ReplicateToStandBy { get; set; }

        [Display(Name = "Connection Alias")]
        [StringLength(250, ErrorMessage = "Max Length is 250")]
        public string ConnectionAlias { get; set; }

        [Display(Name = "Global Accelerator")]
        public bool GlobalAccelerator { get; set; }

        [Display(Name = "Global Accelerator Protocol")]
        [StringLength(25, ErrorMessage = "Description Max Length is 25")]
        public string GlobalAcceleratorProtocol { get; set; }

        public bool Remove { get; set; }
        /// <summary>
        /// NotMapped keeps this computed label out of storage, so it is rebuilt on every read.
        /// </summary>
        [NotMapped]
        public string DisplayName
        {
            get
            {
                // IsNullOrEmpty means an empty alias falls back to the name; for example, alias
                // "Sales" with id "d-1" gives "Sales (d-1)", and no alias with name "Corp" gives
                // "Corp (d-1)".
                if (!string.IsNullOrEmpty(DirectoryAlias))
                {
                    return string.Format("{0} ({1})", DirectoryAlias, DirectoryId);
                }
                return string.Format("{0} ({1})", DirectoryName, DirectoryId);
            }
        }

        /// <summary>
        /// Uses the same alias-or-name choice as DisplayName with the parts swapped, so the id
        /// comes first: "d-1 (Sales)".
        /// </summary>
        [NotMapped]
        public string DisplayNameAlt
        {
            get
            {
                if (!string.IsNullOrEmpty(DirectoryAlias))
                {
                    return string.Format("{0} ({1})", DirectoryId, DirectoryAlias);
                }
                return string.Format("{0} ({1})", DirectoryId, DirectoryName);
            }
        }
        public string TenantId { get; set; }
    }
}
