using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models
{
    /// <summary>
    /// Health index of one AppStream session, keyed by the session's row id (AppStreamSession.Id).
    /// The index runs from 0 to 100, higher is healthier; null means it has not been worked out.
    /// </summary>
    public class ApplicationSessionHealth
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int SessionId { get; set; }

        public int? HealthIndex { get; set; }
    }
}
