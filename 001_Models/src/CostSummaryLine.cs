using System.ComponentModel.DataAnnotations;

namespace Models {
    /// <summary>
    /// Row of the CostSummaryLines table. Nothing in the code reads or writes its columns beyond
    /// the key.
    /// </summary>
    public class CostSummaryLine {
        [Key]
        public int Id { get; set; }
    }
}
