using NetTopologySuite.Geometries;
using System;
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class IpLocationCache {
        [Key]
        public int Id { get; set; }

        public string City { get; set; }

        [StringLength(50)]
        public string Country { get; set; }

        public string CountryCode { get; set; }

        [StringLength(20)]
        public string IpAddress { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        [StringLength(50)]
        public string Region { get; set; }

        public DateTime UpdatedDate { get; set; }

        /// <summary>
        /// Computed by the database from Latitude and Longitude (see WsmContext); values set here
        /// are never written.
        /// </summary>
        public Point GeoPoint { get; private set; }
    }
}
