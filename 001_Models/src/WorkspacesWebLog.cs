/*
 * Stores one logged web event, with its time, type, page title, URL, portal ARN and user name,
 * tagged with a BucketFileIdentifier Guid. It may also be linked to portal and user rows.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class WorkspacesWebLog {
        [Key]
        public int Id { get; set; }
        public Guid BucketFileIdentifier { get; set; }
        public DateTime Timestamp { get; set; }
        public string EventType { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string PortalArn { get; set; }
        public string UserName { get; set; }


        [ForeignKey("PortalId")]
        public virtual WorkspacesWebPortal Portal { get; set; }

        [ForeignKey("PortalUserId")]
        public virtual WorkspacesWebUser User { get; set; }
        /// <summary>
        /// Both keys are nullable, so an event can be stored without a matching portal or user row;
        /// PortalArn and UserName keep the raw text either way.
        /// </summary>
        public int? PortalId { get; set; }
        public int? PortalUserId { get; set; }


        [NotMapped]
        public string UrlDisplay {
            get {
                if (string.IsNullOrEmpty(Url)) {
                    return string.Empty;
                }

                var uri = new Uri(Url);
                var host = uri.Host;

                if (host.StartsWith("www.")) {
                    return host.Substring(4);
                }

                return host;
            }
        }
    }
}
