/*
 * Flat values bound to and from the applications section's form; the string fields stay null when
 * left blank and the flags default to false.
 */
namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// The applications section of the settings page.
    /// </summary>
    public class ApplicationsViewModel
    {
        public bool Applications { get; set; }
        public string AppGroup { get; set; }
        public bool CloudPaging { get; set; }
        public string NumecentAccount { get; set; }
        public bool DynamicApps { get; set; }
        public string DynAppPath { get; set; }
        public string AppStreamAppGroup { get; set; }
        public string AppStreamGrpContext { get; set; }
    }
}
