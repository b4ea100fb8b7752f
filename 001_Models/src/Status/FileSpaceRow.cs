/*
 * Holds one database's file space figures in megabytes, together with the server's version and
 * edition.
 */
namespace Models.Status
{
    public sealed class FileSpaceRow
    {
        public string DatabaseName { get; set; } = "";
        public decimal CurrentSizeMB { get; set; }
        public decimal UsedMB { get; set; }
        public decimal FreeMB { get; set; }
        /// <summary>
        /// Nullable, unlike the other size figures.
        /// </summary>
        public decimal? SumMaxSizeMB { get; set; }

        /// <summary>
        /// These two flags are held as int values rather than bool.
        /// </summary>
        public int HasUnlimited { get; set; }
        public int AutoGrowthEnabled { get; set; }

        public string SqlVersion { get; set; } = "";
        public string SqlEdition { get; set; } = "";
    }
}
