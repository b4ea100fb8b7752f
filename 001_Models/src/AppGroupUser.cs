/*
 * Entity pairing one user name with one group name, each up to 250 characters, with no foreign
 * keys.
 */
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class AppGroupUser {
        [Key]
        public int Id { get; set; }

        [StringLength(250)]
        public string GroupName { get; set; }

        [StringLength(250)]
        public string UserName { get; set; }
    }
}
