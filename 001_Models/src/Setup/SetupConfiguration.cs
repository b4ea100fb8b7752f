using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Models.Encryption;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.Versioning;

namespace Models.Setup
{
    public class SetupConfiguration
    {
        public bool IsPortalConfigured { get; set; }


        public bool SkipSmtp { get; set; }
        public string SmtpTestRecipient { get; set; }
        public string SmtpValidationTicket { get; set; }
        public int LicInUse { get; set; }

        /// <summary>
        /// Gets or sets the name of the account.
        /// </summary>
        /// <value>The name of the account.</value>
        [Required]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string Account { get; set; }


        [Display(Name = "Use System Proxy")]
        public bool UseSystemProxy { get; set; }

        [Display(Name = "Proxy Address")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string ProxyAddress { get; set; }

        [Display(Name = "License Key")]
        [Required]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="SetupConfiguration"/> is valid.
        /// </summary>
        /// <value><c>true</c> if valid; otherwise, <c>false</c>.</value>
        public bool IsValid { get; set; } = false;

        /// <summary>
        /// Gets or sets the expiry date.
        /// </summary>
        /// <value>The expiry date.</value>
        public DateTime ExpiryDate { get; set; }

        /// <summary>
        /// Gets or sets the region.
        /// </summary>
        /// <value>The region.</value>
        [Required]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string Region { get; set; }

        [Display(Name = "Alternate Email Tag")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string AlternateEmail { get; set; }

        [Display(Name = "Show AWS Bundles")]
        public bool AwsBundles { get; set; }

        /// <summary>
        /// Gets or sets the name of the net bios.
        /// </summary>
        /// <value>The name of the net bios.</value>
        [Required]
        [Display(Name = "NetBios Name")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string NetBiosName { get; set; }

        /// <summary>
        /// Gets or sets the fqdn.
        /// </summary>
        /// <value>The fqdn.</value>
        [Required]
        [Display(Name = "FQDN")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string FQDN { get; set; }

        /// <summary>
        /// Gets or sets the default user ou.
        /// </summary>
        /// <value>The default user ou.</value>
        [Required]
        [Display(Name = "Default User OU")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string DefaultUserOU { get; set; }

        /// <summary>
        /// Gets or sets the remote user.
        /// </summary>
        /// <value>The remote user.</value>
        [Display(Name = "Remote Management Username")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string RemoteUser { get; set; }

        /// <summary>
        /// Gets or sets the remote password.
        /// </summary>
        /// <value>The remote password.</value>
        [Display(Name = "Remote Management Password")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string RemotePwd { get; set; }

        [Display(Name = "SMTP Server ")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string SMTPServer { get; set; }

        [Display(Name = "SMTP Port ")]
        public int? SMTPPort { get; set; }

        [Display(Name = "SMTP User ")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string SMTPUser { get; set; }

        /// <summary>
        /// Gets or sets the SMTP password.
        /// </summary>
        /// <value>The SMTP password.</value>
        [Display(Name = "SMTP Password ")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string SMTPPwd { get; set; }

        [Display(Name = "SMTP Use TLS ")]
        public bool SMTPTLS { get; set; }

        [Display(Name = "Disable Scheduler ")]
        public bool DisableScheduler { get; set; }



        /// <summary>
        /// Gets or sets from email.
        /// </summary>
        /// <value>From email.</value>
        [Display(Name = "Default Email Address ")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string FromEmail { get; set; }

        /// <summary>
        /// Gets or sets the cost bucket.
        /// </summary>
        /// <value>The cost bucket.</value>
        [Display(Name = "Cost Optimizer Bucket ")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string CostBucket { get; set; }

        /// <summary>
        /// Gets or sets the authentication domain.
        /// </summary>
        /// <value>The authentication domain.</value>
        [Required]
        [Display(Name = "AD Domain")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string ADDomain { get; set; }

        /// <summary>
        /// Gets or sets the authentication user.
        /// </summary>
        /// <value>The authentication user.</value>
        [Required]
        [Display(Name = "AD Service Account ")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string ADUser { get; set; }

        /// <summary>
        /// Gets or sets the authentication password.
        /// </summary>
        /// <value>The authentication password.</value>
        [Required]
        [Display(Name = "AD Service Password ")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string ADPwd { get; set; }

        [Display(Name = "Password Expiry Emails ")]
        public bool PEmails { get; set; }

        [Display(Name = "AD Group Applications ")]
        public bool Applications { get; set; }

        /// <summary>
        /// Gets or sets the admin group.
        /// </summary>
        /// <value>The admin group.</value>
        [Display(Name = "Admin Group ")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string AdminGroup { get; set; }

        [Display(Name = "Enable RDP ")]
        public bool RDP { get; set; }

        [Display(Name = "Enable DameWare ")]
        public bool DameWare { get; set; }

        [Display(Name = "AWS Cost Optimiser ")]
        public bool CostOptimizer { get; set; }

        [Display(Name = "Dry Run Mode ")]
        public bool DryRun { get; set; }

        [Display(Name = "Auto Reboot")]
        public bool Reboot { get; set; }


        [Display(Name = "Auto Reboot Tag Name")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string RebootTag { get; set; }

        /// <summary>
        /// Gets or sets the application group.
        /// </summary>
        /// <value>The application group.</value>
        [Display(Name = "Application Group Prefix")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string AppGroup { get; set; }

        /// <summary>
        /// Gets or sets the retention days.
        /// </summary>
        /// <value>The retention days.</value>
        [Display(Name = "Statistics Retention Days")]
        public int? RetentionDays { get; set; }

        /// <summary>
        /// Gets or sets the service update frequency.
        /// </summary>
        /// <value>The service update frequency.</value>
        [Display(Name = "WorkSpace Service Update Frequency (mins)")]
        public int? ServiceUpdateFrequency { get; set; }

        [Display(Name = "Auto Change WorkSpace")]
        public bool AutoChange { get; set; }

        /// <summary>
        /// Gets or sets the portal URL.
        /// </summary>
        /// <value>The portal URL.</value>
        [Display(Name = "Portal URL")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string PortalURL { get; set; }

        /// <summary>
        /// Gets or sets the low processor utilization.
        /// </summary>
        /// <value>The low processor utilization.</value>
        [Display(Name = "Low Processor %")]
        public int? LPU { get; set; }

        /// <summary>
        /// Gets or sets the high processor utilization.
        /// </summary>
        /// <value>The high processor utilization.</value>
        [Display(Name = "High Processor %")]
        public int? HPU { get; set; }

        [Display(Name = "Low Memory %")]
        public int? LMU { get; set; }

        /// <summary>
        /// Gets or sets the high memory utilization.
        /// </summary>
        /// <value>The high memory utilization.</value>
        [Display(Name = "High Memory %")]
        public int? HMU { get; set; }

        [Display(Name = "Multiple Domains")]
        public bool Forest { get; set; }

        [Display(Name = "Multiple Account")]
        public bool MultiAccount { get; set; }

        public string ErrorMessage { get; set; }

        [Display(Name = "User Change Password")]
        public bool UserChangePassword { get; set; }

        [Display(Name = "User Rebuild")]
        public bool UserRebuild { get; set; }

        [Display(Name = "User Restore")]
        public bool UserRestore { get; set; }

        [Display(Name = "User Migrate")]
        public bool UserMigrate { get; set; }

        [Display(Name = "Cloudpaging Applications")]
        public bool CloudPaging { get; set; }

        /// <summary>
        /// Gets or sets the numecent account.
        /// </summary>
        [Display(Name = "Cloudpaging Username")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string NumecentAccount { get; set; }

        /// <summary>
        /// Gets or sets the Numecent password.
        /// </summary>
        [Display(Name = "Cloudpaging Password")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string NumecentPassword { get; set; }

        [Display(Name = "WorkSpaces")]
        public bool WorkSpaces { get; set; }

        [Display(Name = "Activity Reporting")]
        public bool ActivityReporting { get; set; }

        [Display(Name = "WorkSpaces Application")]
        public bool AppStream { get; set; }

        [Display(Name = "WorkSpaces Application Bucket ")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string AppStreamBucket { get; set; }

        [Display(Name = "WorkSpaces Application Settings Bucket")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string AppStreamSettings { get; set; }

        /// <summary>
        /// Gets or sets the automatic Stop timeout.
        /// </summary>
        [Display(Name = "AutoStop Timeout")]
        public int ASTimeout { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether to use the Global automatic Stop. time
        /// </summary>
        [Display(Name = "Use Global AutoStop Time")]
        public bool GlobalAST { get; set; }

        [Display(Name = "Auto Delete")]
        public bool AutoDelete { get; set; }

        [Display(Name = "Auto Delete Days")]
        public int? AutoDeleteDays { get; set; }

        [Display(Name = "Exclude Not Connected")]
        public bool AutoDeleteExcludeNotConnected { get; set; }

        [Display(Name = "Safety Days Before Termination")]
        public int? AutoDeleteSafetyDays { get; set; }

        [Display(Name = "Auto Provision")]
        public bool AutoProvision { get; set; }

        [Display(Name = "Unhealthy Reboot")]
        public bool UnhealthyReboot { get; set; }

        /// <summary>
        /// Gets or sets the AppStream DynamicAppsGroup.
        /// </summary>
        [Display(Name = "WorkSpaces Application Dynamic Apps Group")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string AppStreamAppGroup { get; set; }

        /// <summary>
        /// Gets or sets the DynAppPath.
        /// </summary>
        [Display(Name = "Dynamic Apps File Path")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string DynAppPath { get; set; }

        /// <summary>
        /// Gets or sets whether Dynamic Apps are enabled
        /// </summary>
        [Display(Name = "Enable Dynamic Apps")]
        public bool DynamicApps { get; set; }


        [Display(Name = "Restrict Tag Names")]
        public bool TagNames { get; set; }

        [Display(Name = "Fixed Tag Values")]
        public bool FixedValues { get; set; }


        [Display(Name = "Auto Provision Frequency")]
        public int APFrequency { get; set; }

        public bool OnPremise { get; set; }

        
        [Display(Name = "FSA Password")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string ForestPassword { get; set; }

        [NotMapped]
        public string ForestPasswordDecrypted
        {
            get
            {
                return ForestPassword is not null ? StringCipher.Decrypt(ForestPassword, "ENCRYPTION_KEY_PLACEHOLDER"):null;
            }
            set
            {
                if (value is not null)
                    ForestPassword = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER");
            }
        }

        [NotMapped]
        public string ADPwdDecrypted
        {
            get
            {
                return ADPwd is not null ? StringCipher.Decrypt(ADPwd, "ENCRYPTION_KEY_PLACEHOLDER"):null;
            }
            set
            {
                if (value is not null)
                    ADPwd = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER");
            }
        }

        [NotMapped]
        public string SMTPPwdDecrypted
        {
            get
            {
                return SMTPPwd is not null ? StringCipher.Decrypt(SMTPPwd, "ENCRYPTION_KEY_PLACEHOLDER"):null;
            }
            set
            {
                if (value is not null)
                    SMTPPwd = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER");
            }
        }

        [NotMapped]
        public string RemotePwdDecrypted
        {
            get
            {
                return RemotePwd is not null ? StringCipher.Decrypt(RemotePwd, "ENCRYPTION_KEY_PLACEHOLDER"):null;
            }
            set
            {
                if (value is not null)
                    RemotePwd = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER");
            }
        }

        [NotMapped]
        public string NumecentPasswordPwdDecrypted
        {
            get
            {
                return NumecentPassword is not null ? StringCipher.Decrypt(NumecentPassword, "ENCRYPTION_KEY_PLACEHOLDER") : null;
            }
            set
            {
                if (value is not null)
                    NumecentPassword = StringCipher.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER");
            }
        }
    }

}
