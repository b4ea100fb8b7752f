using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    /// <summary>
    /// One of the directories an AutoProvision profile may provision into when
    /// AutoProvision.UseMultipleDirectories is set. Deleted with its profile.
    /// </summary>
    [Table("AutoProvisionDirectory")]
    public class AutoProvisionDirectory {
        [Key]
        public int Id { get; set; }

        public int AutoProvisionId { get; set; }

        [StringLength(50)]
        public string DirectoryId { get; set; }

        public bool CatchAll { get; set; }

        public DateTime CreatedDate { get; set; }

        public bool Enabled { get; set; }

        public DateTime UpdateTime { get; set; }
    }
}
