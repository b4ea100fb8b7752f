/*
 * Holds one program published on an AppStream fleet as a database row whose names are capped at
 * 200 characters, and copies it field by field into AppStreamFleetProgramDto.
 */
using System.ComponentModel.DataAnnotations;
using Models.Dto;

namespace Models {
    /// <summary>
    /// A program published on an AppStream fleet; IsPrimary marks the fleet's main program.
    /// </summary>
    public class AppStreamFleetProgram {
        [Key]
        public int Id { get; set; }

        [StringLength(200)]
        public string FleetName { get; set; }

        [StringLength(200)]
        public string ProgramName { get; set; }

        [StringLength(200)]
        public string DisplayName { get; set; }

        public bool IsPrimary { get; set; }

        /// <summary>
        /// The DTO is a new object, so setting its properties later leaves this entity unchanged.
        /// </summary>
        public AppStreamFleetProgramDto ToDto() => new AppStreamFleetProgramDto {
            Id = Id,
            FleetName = FleetName,
            ProgramName = ProgramName,
            DisplayName = DisplayName,
            IsPrimary = IsPrimary
        };
    }
}
