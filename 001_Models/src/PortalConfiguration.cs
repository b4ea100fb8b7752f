/*
 * Stores one tenant's portal settings as a single Entity Framework Core entity keyed by a Guid,
 * with data-annotation attributes that supply form labels and validation limits. Most members are
 * plain auto-properties that are read and written directly. Seven secret-bearing columns each pair
 * with a [NotMapped] companion property. Each companion passes values through
 * Encryption.StringCipher using the same passphrase literal: Encrypt when written, Decrypt when
 * read. The mapped column holds whatever the companion produced, and a null written to a companion
 * leaves that column unchanged.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Models.Tenancy;

namespace Models
{
    /// <summary>
    /// Marked IMustHaveTenant; the TenantId string near the end of the class holds the tenant key
    /// for this row.
    /// </summary>
    public class PortalConfiguration : IMustHaveTenant
    {
        /// <summary>
        /// StringLength here and on the other text settings is checked by data-annotation
        /// validation. Entity Framework Core also takes it as the column's maximum length, so
        /// changing a limit changes the schema as well as the form check.
        /// </summary>
        [Display(Name= "AWS Account")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string AccountId { get; set; }

        [Display(Name= "Activity Reporting")]
        public bool ActivityReporting { get; set; }

        [Display(Name = "Admin Group ")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string AdminGroup { get; set; }

        /// <summary>
        /// Required fails validation when this column is null or empty. The 350-character limit
        /// sits on the mapped column, so it counts the text produced by Encrypt, not the value
        /// given to ADPwdDecrypted.
        /// </summary>
        [Required]
        [Display(Name= "AD Service Password ")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string ADPwd { get; set; }
        
        /// <summary>
        /// NotMapped, so no column exists for it and Entity Framework Core ignores it. Reads and
        /// writes go through ADPwd.
        /// </summary>
        [NotMapped]
        public string ADPwdDecrypted {
            // Calls Decrypt on every read and caches nothing, so each access repeats the work. A
            // null ADPwd returns null without calling the cipher.
            get
            {
                if(ADPwd != null)
                {
                    return Encryption.StringCipher.Decrypt(ADPwd, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                }
                else 
                {
                    return null;
                }
            }
            // A null value is skipped rather than stored, so ADPwd keeps its previous contents.
            // Clearing the column needs ADPwd itself set to null.
            set
            {
                if(value != null)
                {
                    ADPwd = Encryption.StringCipher.Encrypt(value, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                } 
            }
        }

        /// <summary>
        /// Required, so a configuration cannot pass validation without this account name.
        /// </summary>
        [Required]
        [Display 
        (Name= "AD Service Account ")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string ADUser { get; set; }

        [Display(Name= "Alt. Email Tag")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string AlternateEmail { get; set; }

        /// <summary>
        /// Non-nullable, so a row created without a value holds 0.
        /// </summary>
        [Display(Name = "Auto Provision Frequency")]
        public int APFrequency { get; set; }

        /// <summary>
        /// Nullable, so unlike APIJitter it can stay unset. Range only checks a value that is
        /// present, so null passes, 10000 passes and 10001 fails.
        /// </summary>
        [Display(Name = "API Jitter Period")]
        [Range(0, 10000)]
        public int? APIDelay { get; set; }

        [Display(Name = "API Jitter Period")]
        [Range(0, 10000)]
        public int APIJitter { get; set; }

        /// <summary>
        /// Validation accepts 0 through 10 inclusive; for example 10 passes and 11 fails.
        /// </summary>
        [Display(Name = "API Retry Attempts")]
        [Range(0, 10)]
        public int APIRetry {  get; set; }

        [Display(Name = "Application Group")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string AppGroup { get; set; }

        [Display(Name = "Enable Applications ")]
        public bool Applications { get; set; }

        [Display(Name = "WorkSpace Applications")]
        public bool AppStream { get; set; }

        [Display(Name = "AppSteam Dynamic Apps Group")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string AppStreamAppGroup { get; set; }

        [Display(Name = "WorkSpace Applications Bucket ")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string AppStreamBucket {  get; set; }

        [Display(Name = "Group Context")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string AppStreamGrpContext {  get; set; }

        [Display(Name = "WorkSpace Applications Settings Bucket")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string AppStreamSettings { get; set; }

        [Display(Name = "AutoStop Timeout")]
        public int ASTimeout {  get; set; }

        /// <summary>
        /// Allows up to 500 characters, the largest text limit in this class.
        /// </summary>
        [Display(Name = "RedirectUri")]
        [StringLength(500, ErrorMessage= "Description Max Length is 500")]
        public string Authority { get; set; }

        [Display(Name = "Auto Change WorkSpace")]
        public bool AutoChange { get; set; }

        [Display(Name = "Auto Delete")]
        public bool AutoDelete { get; set; }

        /// <summary>
        /// This flag and AutoDeleteAutoStop are separate booleans with no validation linking them
        /// to AutoDelete.
        /// </summary>
        [Display(Name = "Exclude Not Connected")]
        public bool AutoDeleteExcludeNotConnected { get; set; }

        [Display(Name = "Change WorkSpace to Auto Stop")]
        public bool AutoDeleteAutoStop { get; set; }

        /// <summary>
        /// Nullable, so "not set" stays distinct from 0 days; AutoDeleteSafetyDays works the same
        /// way.
        /// </summary>
        [Display(Name = "Auto Delete Days")]
        public int? AutoDeleteDays { get; set; }

        /// <summary>
        /// Has no attributes and is nullable, so it stays null until something assigns a time.
        /// </summary>
        public DateTime? AutoDeleteEnabledDate { get; set; }

        [Display(Name = "Safety Days Before Termination")]
        public int? AutoDeleteSafetyDays { get; set; }

        [Display(Name = "Auto Provision")]
        public bool AutoProvision { get; set; }

        [Display(Name = "Show AWS Bundles")]
        public bool AwsBundles { get; set; }

        /// <summary>
        /// Both queue sizes are nullable with no Range, so validation accepts null, zero and
        /// negative values.
        /// </summary>
        public int? BufferActivityQueue { get; set; }
        public int? BufferStatQueue { get; set; }

        [Display(Name = "ClientId")]
        [StringLength(300, ErrorMessage= "Description Max Length is 300")]
        public string ClientId { get; set; }

        [Display(Name = "ClientSecret")]
        [StringLength(300, ErrorMessage= "Description Max Length is 300")]
        public string ClientSecret {  get; set; }
        
        [Display(Name = "Cloudpaging")]
        public bool CloudPaging { get; set; }

        public bool COFormat2 { get; set; }

        /// <summary>
        /// DateTime is a value type, so a new instance holds DateTime.MinValue until set.
        /// ExpiryTime and UpdateTime behave the same.
        /// </summary>
        public DateTime CreatedTime { get; set; }

        [Display(Name = "Enable DameWare ")]
        public bool DameWare { get; set; }

        [Display(Name = "Default User OU")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string DefaultUserOU {  get; set; }

        public bool DiagnosticLogging { get; set; }

        public bool DisableDeleteComputerObject { get; set; }

        public bool DisableCloudWatch { get; set; }

        [Display(Name = "Disable LDAPs")]
        public bool DisableLDAPs { get; set; }

        [Display(Name = "Disable Scheduler ")]
        public bool DisableScheduler { get; set; }

        [Display(Name = "Disable Self Service")]
        public bool DisableSelfService { get; set; }

        [Display(Name= "Disable Login")]
        public bool DisableLogin { get; set; }

        /// <summary>
        /// Precision(18, 2) gives the column 18 digits in total with 2 after the point, so 12.5 is
        /// held as 12.50. Null passes validation.
        /// </summary>
        [Display(Name = "Discount Percentage")]
        [Precision(18, 2)]
        public decimal? DiscountPercent {  get; set; }

        [Display(Name = "Enable Dynamic Apps")]
        public bool DynamicApps {  get; set; }

        [Display(Name = "Dynamic Apps File Path")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string DynAppPath { get; set; }

        public bool EnableAdGroupSync { get; set; }

        [Display(Name = "Enable AWS Secrets")]
        public bool EnableAwsSecrets { get; set; }

        /// <summary>
        /// The Entra settings use StringLength without ErrorMessage, so a failure shows the
        /// framework's default message instead of the custom text used elsewhere.
        /// </summary>
        [StringLength(150)]
        public string EntraClientId {  get; set; }

        /// <summary>
        /// Plain flag with no attribute; nothing in this class ties it to the Entra text fields
        /// being filled in.
        /// </summary>
        public bool EntraEnabled { get; set; }

        public bool IntuneEnabled { get; set; }

        [StringLength(150)]
        public string EntraSecret { get; set; }

        [StringLength(150)]
        public string EntraTenantId {  get; set; }

        [StringLength(250)]
        public string EntraURI { get; set; }

        public DateTime ExpiryTime {  get; set; }

        [Display(Name= "Multiple Domains")]
        public bool Forest { get; set; }

        [Display(Name = "Forest Service Account")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string ForestAccount { get; set; }

        [Display(Name = "Forest Group OU")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string ForestGroupOu { get; set; }

        /// <summary>
        /// Holds the output of Encrypt written through ForestPasswordDecrypted, and the 350 limit
        /// applies to that stored text.
        /// </summary>
        [Display(Name = "FSA Password")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string ForestPassword {  get; set; }
     
        /// <summary>
        /// Companion for ForestPassword, with the same rules as ADPwdDecrypted: not mapped,
        /// decrypted on each read, null returned for a null column.
        /// </summary>
        [NotMapped]
        public string ForestPasswordDecrypted {
            get
            {
                if(ForestPassword != null)
                {
                    return Encryption.StringCipher.Decrypt(ForestPassword, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                }
                else 
                {
                    return null;
                }
            }
            // Ignores null, so assigning null keeps the existing ForestPassword.
            set
            {
                if(value != null)
                {
                    ForestPassword = Encryption.StringCipher.Encrypt(value, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                } 
            }
        }

        /// <summary>
        /// Required, and limited to 350 characters like the other directory settings.
        /// </summary>
        [Required]
        [Display 
        (Name= "FQDN")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string FQDN { get; set; }

        [Display(Name = "Default Email Address ")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string FromEmail { get; set; }

        public bool GeoLocationEnabled { get; set; }

        [Display(Name = "Use Global AutoStop Time")]
        public bool GlobalAST { get; set; }
 
        public bool GlobalEncryptedCookies { get; set; }

        public bool HAMaster { get; set; }

        /// <summary>
        /// Carries no StringLength, so neither validation nor Entity Framework Core's column length
        /// limits it. It is set through HashDecrypted below.
        /// </summary>
        public string Hash {  get; set; }
        /// <summary>
        /// Decrypts Hash on each read and returns null when Hash is null. A null write leaves Hash
        /// unchanged.
        /// </summary>
        [NotMapped]
        public string HashDecrypted {
            get 
            {
                if(Hash != null)
                {
                    return Encryption.StringCipher.Decrypt(Hash, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                }
                else 
                {
                    return null;
                }
            }
            set
            {
                if(value != null)
                {
                    Hash = Encryption.StringCipher.Encrypt(value, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                } 
            }
        }

        public bool HASql { get; set; }

        public bool HAWeb { get; set; }

        [Display(Name = "High Memory Threshold")]
        public int? HMU { get; set; }

        [Display(Name = "High Processor Threshold")]
        public int? HPU { get; set; }

        /// <summary>
        /// Primary key of the configuration row.
        /// </summary>
        [Key]
        [Required]
        public Guid Id { get; set; }

        public bool isValid {  get; set; }

        /// <summary>
        /// Nullable counter, so null and 0 remain different states.
        /// </summary>
        public int? LicenseCheckFailedCount {  get; set; }

        /// <summary>
        /// Non-nullable with no Range, so any int, including 0 or a negative value, passes
        /// validation.
        /// </summary>
        public int LicenseCount {  get; set; }

        [Display(Name = "Low Memory Threshold")]
        public int? LMU { get; set; }

        [Display(Name = "AccessLog Group")]
        [StringLength(300, ErrorMessage= "Description Max Length is 300")]
        public string LogGroup {  get; set; }

        [Display(Name= "Login Button Name")]
        [StringLength(300, ErrorMessage= "Description Max Length is 300")]
        public string LoginButtonName { get; set; }

        public int? LogRemovalDays { get; set; }

        [Display(Name = "Low Processor Threshold")]
        public int? LPU { get; set; }

        [Display(Name = "Enable MSRA ")]
        public bool MSRA { get; set; }

        [Display(Name = "Multi Account")]
        public bool MultiAccount {  get; set; }

        [Display(Name = "Multi Region")]
        public bool MultiRegion { get; set; }

        /// <summary>
        /// Required, so validation fails when the NetBios name is missing or empty.
        /// </summary>
        [Required]
        [Display 
        (Name= "NetBios Name")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string NetBiosName { get; set; }

        public bool NonForestHasRun {  get; set; }

        [Display(Name = "Username")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string NumecentAccount {  get; set; }

        /// <summary>
        /// Companion for the password column declared just below it. Reads decrypt that column, or
        /// return null when it is null, and null writes are ignored.
        /// </summary>
        [NotMapped]
        public string NumecentDecrypted {
            get
            {
                if(NumecentPassword != null)
                {
                    return Encryption.StringCipher.Decrypt(NumecentPassword, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                }
                else 
                {
                    return null;
                }
            }
            set
            {
                if(value != null)
                {
                    NumecentPassword = Encryption.StringCipher.Encrypt(value, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                } 
            }
        }

        /// <summary>
        /// Holds the encrypted text that NumecentDecrypted writes, and is limited to 350 characters
        /// of that text.
        /// </summary>
        [Display(Name = "Password")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string NumecentPassword { get; set; }

        [Display(Name = "Enable OIDC")]
        public bool OIDCAuthentication { get; set; }

        public bool OnPremise { get; set; }

        [Display(Name = "Password Expiry Emails ")]
        public bool PEmails { get; set; }

        [Display(Name = "Portal URL")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string PortalURL { get; set; }

        [Display(Name = "Preferred Domain")]
        [StringLength(250, ErrorMessage= "Description Max Length is 250")]
        public string PreferredDomain { get; set; }

        [Display(Name = "Proxy Address")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string ProxyAddress { get; set; }

        [Display(Name = "Enable RDP ")]
        public bool RDP { get; set; }

        [Display(Name = "Auto Reboot")]
        public bool Reboot { get; set; }

        [Display(Name = "Auto Reboot Tag Name")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string RebootTag { get; set; }

        /// <summary>
        /// Required, so every saved configuration must name a region.
        /// </summary>
        [Required]
        [Display 
        (Name= "AWS Region")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string Region { get; set; }

        /// <summary>
        /// Filled through RemotePwdDecrypted, so the stored value is the output of Encrypt.
        /// </summary>
        [Display(Name = "Remote Management Password")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string RemotePwd { get; set; }

        /// <summary>
        /// Not mapped; it decrypts RemotePwd on each read and returns null for a null column.
        /// </summary>
        [NotMapped]
        public string RemotePwdDecrypted {
            get
            {
                if(RemotePwd != null)
                {
                    return Encryption.StringCipher.Decrypt(RemotePwd, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                }
                else 
                {
                    return null;
                }
            }
            // Skips null values, so RemotePwd keeps its last encrypted contents.
            set
            {
                if(value != null)
                {
                    RemotePwd = Encryption.StringCipher.Encrypt(value, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                } 
            }
        }

        [Display(Name = "Remote Management Username")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string RemoteUser { get; set; }

        /// <summary>
        /// EmailAddress rejects text that does not look like an address, but null passes. DataType
        /// only tells the UI which editor to use, and the 250-character limit applies on top.
        /// </summary>
        [DataType(DataType.EmailAddress)]
        [EmailAddress]
        [StringLength(250, ErrorMessage= "Description Max Length is 250")]
        [Display(Name = "Email For Report")]
        public string ReportEmail {  get; set; }

        [Display(Name = "Statistics Retension Days")]
        public int? RetentionDays { get; set; }

        /// <summary>
        /// Has no length limit, like Hash. It is written through SaltDecrypted.
        /// </summary>
        public string Salt {  get; set; }
        /// <summary>
        /// Decrypts Salt on every read, with null passing through as null. A null write does
        /// nothing.
        /// </summary>
        [NotMapped]
        public string SaltDecrypted {
            get 
            {
                if(Salt != null)
                {
                    return Encryption.StringCipher.Decrypt(Salt, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                }
                else 
                {
                    return null;
                }
            }
            set
            {
                if(value != null)
                {
                    Salt = Encryption.StringCipher.Encrypt(value, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                } 
            }
        }

        [Display(Name = "Secret Name")]
        [StringLength(100, ErrorMessage= "Description Max Length is 100")]
        public string SecretName { get; set; }

        /// <summary>
        /// The tightest text limit among the settings, at 30 characters.
        /// </summary>
        [Display(Name = "Secret Region")]
        [StringLength(30, ErrorMessage= "Description Max Length is 30")]
        public string SecretRegion { get; set; }

        [Display(Name = "WorkSpace Service Update Freqency")]
        public int? ServiceUpdateFrequency { get; set; }

        [Display(Name = "Session Timeout")]
        public int? SessionTimeout {  get; set; }

        /// <summary>
        /// Nullable with no Range, so any int passes validation, including values outside the usual
        /// port range.
        /// </summary>
        [Display(Name = "SMTP Port ")]
        public int? SMTPPort { get; set; }

        /// <summary>
        /// Stores the text produced by Encrypt when the password is set through SMTPPwdDecrypted.
        /// </summary>
        [Display(Name = "SMTP Password ")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string SMTPPwd { get; set; }

        /// <summary>
        /// Not mapped; it decrypts SMTPPwd on each read and returns null when the column is null.
        /// </summary>
        [NotMapped]
        public string SMTPPwdDecrypted {
            get
            {
                if(SMTPPwd != null)
                {
                    return Encryption.StringCipher.Decrypt(SMTPPwd, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                }
                else 
                {
                    return null;
                }
            }
            // Null is ignored, so the existing SMTPPwd stays in place.
            set
            {
                if(value != null)
                {
                    SMTPPwd = Encryption.StringCipher.Encrypt(value, "ENCRYPTION_PASSPHRASE_PLACEHOLDER");
                } 
            }
        }

        [Display(Name = "SMTP Server ")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string SMTPServer {  get; set; }

        [Display(Name = "SMTP Use TLS ")]
        public bool SMTPTLS { get; set; }

        [Display(Name = "SMTP User ")]
        [StringLength(350, ErrorMessage= "Description Max Length is 350")]
        public string SMTPUser { get; set; }

        [Display(Name = "Restrict Tag Names")]
        public bool TagNames {  get; set; }

        /// <summary>
        /// Plain string with no attributes, so validation does not require it.
        /// </summary>
        public string TenantId { get; set; }

        public int? TimeOffset {  get; set; }

        [Display(Name = "Unhealthy Reboot")]
        public bool UnhealthyReboot { get; set; }

        [Display(Name = "Update AD Computer Description")]
        public bool UpdateComputerDescription { get; set; }

        public DateTime UpdateTime { get; set; }

        [Display(Name = "User Change Password")]
        public bool UserChangePassword { get; set; }

        [Display(Name = "User Migrate")]
        public bool UserMigrate { get; set; }

        [Display(Name = "User Rebuild")]
        public bool UserRebuild { get; set; }

        [Display(Name = "User Reboot")]
        public bool UserRestore { get; set; }

        [Display(Name = "Use System Proxy")]
        public bool UseSystemProxy { get; set; }

        /// <summary>
        /// Allows at most 10 characters; an 11-character value fails validation.
        /// </summary>
        [StringLength(10, ErrorMessage = "Max Length is 10")]
        public string Version {  get; set; }

        [Display(Name = "WorkSpaces")]
        public bool WorkSpaces {  get; set; }

        [Display(Name = "Integrate with WSUS")]
        public bool Wsus { get; set; }

        [Display(Name = "WSUS HTTPS")]
        public bool WsusHttps { get; set; }

        /// <summary>
        /// Range 1 to 56000 inclusive. Null passes, 0 fails, 443 passes and 56001 fails.
        /// </summary>
        [Display(Name = "WSUS Port")]
        [Range(1, 56000)]
        public int? WsusPort { get; set; }

        [Display(Name = "WSUS URL")]
        [StringLength(150, ErrorMessage= "Description Max Length is 150")]
        public string WsusUrl { get; set; }

        /// <summary>
        /// Neither setting carries a validation attribute, so the threshold starts at 0 and accepts
        /// any int.
        /// </summary>
        public bool EnableBackgroundLoadShedding { get; set; }
        public int BackgroundQueueDepthThreshold { get; set; }      
    }
}
