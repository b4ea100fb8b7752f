using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    /// <summary>
    /// One tag (key and value) of a WorkSpaces pool.
    /// </summary>
    public class WorkSpacePoolTag {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Refers to the int WorkSpacePool.Id; tags are deleted with their pool.
        /// </summary>
        public int PoolId { get; set; }

        [StringLength(128)]
        public string Key { get; set; }

        [StringLength(256)]
        public string Value { get; set; }

        [ForeignKey("PoolId")]
        public virtual WorkSpacePool Pool { get; set; }
    }
}
