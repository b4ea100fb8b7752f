/*
 * Describes a web portal: its ARN, endpoint, status, display name, instance type, session limit,
 * linked settings ARNs, account and region, and an optional instance price.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class WorkspacesWebPortal {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// ARNs are capped at 2048 characters, while the other strings, such as EndPoint and
        /// StatusReason, have no length attribute here.
        /// </summary>
        [StringLength(2048)]
        public string Arn { get; set; }

        public string EndPoint { get; set; }

        public string Status { get; set; }

        [StringLength(2048)]
        public string UserSettingsArn { get; set; }

        public string DisplayName { get; set; }
        public string InstanceType { get; set; }

        [StringLength(2048)]
        public string IpAccessSettingsArn { get; set; }

        public int MaxConcurrentSessions { get; set; }

        [StringLength(2048)]
        public string NetworkSettingsArn { get; set; }

        public string StatusReason { get; set; }

        [StringLength(2048)]
        public string TrustStoreArn { get; set; }

        [StringLength(2048)]
        public string UserAccessLoggingSettingsArn { get; set; }
        public string AwsAccount { get; set; }
        public string Region { get; set; }

        /// <summary>
        /// It is nullable, so a portal without a WorkspacesWebInstancePrice row keeps Price null.
        /// </summary>
        public int? InstancePriceId { get; set; }

        [ForeignKey(nameof(InstancePriceId))]
        public virtual WorkspacesWebInstancePrice Price { get; set; }
    }
}
