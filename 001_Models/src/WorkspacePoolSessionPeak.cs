/*
 * Stores a peak session Count for a pool on a Date, naming the pool by a string PoolId without a
 * navigation property.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class WorkspacePoolSessionPeak {
        [Key]
        public int Id { get; set; }

        [StringLength(50)]
        public string PoolId { get; set; }

        public DateTime Date { get; set; }

        public int Count { get; set; }
    }
}
