/*
 * Entity for one alert: when it fired, how many events it covered, and the user and workspace, by
 * name and by int id.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class ComputeAlert {
        [Key]
        public int Id { get; set; }

        public DateTime AlertTime { get; set; }

        public int EventCount { get; set; }

        [StringLength(100)]
        public string Username { get; set; }

        [StringLength(100)]
        public string WorkSpace { get; set; }

        public int WorkSpaceId { get; set; }
    }
}
