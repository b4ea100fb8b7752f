namespace Models.Dto
{
    /// <summary>
    /// The licensing server's answer to "getversion": the newest version released.
    /// </summary>
    public class SystemInformation
    {
        public string Version { get; set; }
    }
}
