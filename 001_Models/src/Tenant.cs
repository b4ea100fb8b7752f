/*
 * Names a tenant under a string key; ConfigOptions gathers its TenantConfigOption rows, the
 * inverse of TenantConfigOption.Tenant.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class Tenant {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public string Id { get; set; }
        public string Name { get; set; }
        public virtual ICollection<TenantConfigOption> ConfigOptions { get; set; }
    }
}
