/*
 * Records one process sample on a WorkSpace: the process, its user, processor and memory usage,
 * process count and instance. Compact column types are used.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class WorkSpaceProcess {
        public long Id { get; set; }

        /// <summary>
        /// The varchar column types store non-Unicode text with fixed limits instead of the
        /// provider's default string type.
        /// </summary>
        [Column(TypeName = "varchar(25)")]
        [StringLength(25, ErrorMessage = "Description Max Length is 25")]
        public string ComputeTypeName { get; set; }

        [Column(TypeName = "varchar(150)")]
        [StringLength(150)]
        public string Username { get; set; }

        [Column(TypeName = "varchar(150)")]
        [StringLength(150)]
        public string ProcessName { get; set; }

        /// <summary>
        /// Mapped to tinyint and held as a byte, ProcessorUsage stays within 0 to 255;
        /// ProcessCount, as smallint, tops out at 32767.
        /// </summary>
        [Column(TypeName = "tinyint")]
        public byte ProcessorUsage { get; set; }

        public long MemoryUsage { get; set; }

        [Column(TypeName = "smallint")]
        public short ProcessCount { get; set; }

        [Column(TypeName = "varchar(150)")]
        [StringLength(150)]
        public string ProcessUsername { get; set; }

        [Column(TypeName = "varchar(50)")]
        [StringLength(50)]
        public string InstanceId { get; set; }

        public DateTime CreatedDate { get; set; }
    }
}
