/*
 * Holds directory details for a web portal user and derives a display name the same way
 * WorkspacesPoolUser does.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class WorkspacesWebUser {
        [Key]
        public int Id { get; set; }

        [StringLength(150)]
        public string Username { get; set; }
        public string Firstname { get; set; }
        public string Surname { get; set; }
        public string Country { get; set; }
        public string Function { get; set; }
        public string ChargeCode { get; set; }
        public string BillingContact { get; set; }
        public string SecondaryContact { get; set; }
        public string Firm { get; set; }


        [NotMapped]
        public string DisplayName {
            // With Firstname "A" and Surname "B" the result is "A B"; if either is null or empty,
            // the getter falls back to Username, which may itself be null.
            get {
                if (string.IsNullOrEmpty(Firstname) || string.IsNullOrEmpty(Surname)) {
                    return Username;
                }
                else {
                    return Firstname + " " + Surname;
                }
            }
        }
    }
}
