namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// Today's service log, one line per entry, newest first.
    /// </summary>
    public class ViewLogViewModel
    {
        public List<string> LogFileContents { get; set; }
    }
}
