/*
 * Entity holding one boolean switch per bundle trait (compute size, graphics, protocol, Office
 * edition, operating system version). Each switch defaults to false, so a new row has every switch
 * off.
 */
using System.ComponentModel.DataAnnotations;

namespace Models {
    public class BundleFilter {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Each switch is its own column, so adding a trait needs a new bool property here and a
        /// matching new column.
        /// </summary>
        public bool GeneralPurpose4XLarge { get; set; }
        public bool GeneralPurpose8XLarge { get; set; }
        public bool Graphics { get; set; }
        public bool GraphicsPro { get; set; }
        public bool Linux { get; set; }
        public bool Office2010 { get; set; }
        public bool Office2013 { get; set; }
        public bool Office2016 { get; set; }
        public bool Office2019 { get; set; }
        public bool PCoIP { get; set; }
        public bool Performance { get; set; }
        public bool Power { get; set; }
        public bool PowerPro { get; set; }
        public bool Standard { get; set; }
        public bool Value { get; set; }
        public bool WSP { get; set; }
        public bool Windows10 { get; set; }
        public bool Windows11 { get; set; }
        public bool Windows16 { get; set; }
        public bool Windows19 { get; set; }
        public bool Windows22 { get; set; }
        public bool Windows25 { get; set; }
        public bool Windows7 { get; set; }
    }
}
