/*
 * Entity holding one cloud account's settings, marked IMustHaveTenant and carrying a TenantId.
 * Most fields are flags or names that switch features on and point at buckets, stacks and log
 * groups. The Password column holds cipher text, and the unmapped PasswordDecrypted property
 * converts to and from it on every access.
 */
using Models.Tenancy;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class AWSAccount : IMustHaveTenant {
        [Key]
        public int Id { get; set; }

        public bool ADIntegrated { get; set; }

        [StringLength(50)]
        public string Account { get; set; }

        [StringLength(50)]
        public string AccountId { get; set; }

        public string AliasName { get; set; }

        public bool AppStream { get; set; }

        public string AppStreamBucket { get; set; }

        [StringLength(350)]
        public string AppStreamGrpContext { get; set; }

        [StringLength(350)]
        public string AppStreamSettings { get; set; }

        public string CostBucket { get; set; }

        public bool CostOptimizer { get; set; }

        [StringLength(150)]
        public string CostOptimizerStackName { get; set; }

        [StringLength(20)]
        public string COVersion { get; set; }

        public string DefaultRegion { get; set; }

        public bool DryRun { get; set; }

        [StringLength(300)]
        public string LogGroup { get; set; }

        public bool MasterAccount { get; set; }

        /// <summary>
        /// Stored encrypted; read and write the plain text through PasswordDecrypted.
        /// </summary>
        [StringLength(300)]
        public string Password { get; set; }

        /// <summary>
        /// Not mapped, so no column exists for it. Each get decrypts and each set encrypts with the
        /// same constant passphrase, and the two must stay equal or stored passwords can't be read
        /// back.
        /// </summary>
        [NotMapped]
        public string PasswordDecrypted {
            get {
                if(Password != null) {
                    return Encryption.StringCipher.Decrypt(Password, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                }
                return null;
            }
            // Setting null is ignored and keeps the current cipher text, so clearing the password
            // needs Password itself set to null.
            set {
                if(value != null) {
                    Password = Encryption.StringCipher.Encrypt(value, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                }
            }
        }

        [StringLength(300)]
        public string RoleToAssum { get; set; }

        public string TenantId { get; set; }

        public bool WorkSpaces { get; set; }
    }
}
