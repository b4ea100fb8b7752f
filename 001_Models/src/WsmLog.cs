/*
 * Records one log event with its source, severity, time, place in code, affected user and
 * workspace, and repeat tracking. CsvHeader attributes give the CSV labels of the exported fields,
 * and the stored exception text is read back through a decompressing getter.
 */
using Models.Attributes;
using Models.Helpers;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Models {
    public class WsmLog {
        [Key]
        public int Id { get; set; }

        [CsvHeader("Event Name")]
        public string EventName { get; set; }

        [CsvHeader("Event By")]
        public string EventBy { get; set; }
        public bool ActionRequired { get; set; }

        [CsvHeader("Message")]
        public string Message { get; set; }
        public int? LineNumber { get; set; }

        [CsvHeader("File")]
        public string Location { get; set; }

        [CsvHeader("Function")]
        public string Method { get; set; }

        [CsvHeader("User Effected")]
        public string User { get; set; }

        [CsvHeader("WorkSpace Effected")]
        public string WorkSpace { get; set; }
        /// <summary>
        /// Exception has no CsvHeader; DecompressedException carries the "Exception" label instead.
        /// </summary>
        public string Exception { get; set; }

        [NotMapped]
        [CsvHeader("Exception")]
        public string DecompressedException {
            get {
                // Null or empty input gives an empty string. Text that
                // TextCompression.IsBase64String accepts goes through
                // TextCompression.DecompressString, and anything else is returned unchanged.
                if (string.IsNullOrEmpty(Exception)) {
                    return string.Empty;
                }

                if (TextCompression.IsBase64String(Exception)) {
                    return TextCompression.DecompressString(Exception);
                }
                else {
                    return Exception;
                }
            }
        }

        [CsvHeader("Source")]
        public LogSource LogSource { get; set; }

        [CsvHeader("Severity")]
        public LoggingSeverity Severity { get; set; }

        [CsvHeader("Date")]
        public DateTime LogDateTime { get; set; }

        /// <summary>
        /// Fingerprint, FirstSeenUtc, LastSeenUtc and RepeatCount have no CsvHeader, and the last
        /// three are nullable.
        /// </summary>
        [MaxLength(64)]
        public string Fingerprint { get; set; }
        public DateTime? FirstSeenUtc { get; set; }
        public DateTime? LastSeenUtc { get; set; }
        public int? RepeatCount { get; set; }
    }
}
