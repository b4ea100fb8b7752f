/*
 * Names a bucket together with the account and region it belongs to.
 */
using System.ComponentModel.DataAnnotations;

namespace Models {

    public class WorkspacesWebConfiguration {
        [Key]
        public int Id { get; set; }
        public string BucketName { get; set; }
        public string Account { get; set; }
        public string Region { get; set; }
    }
}
