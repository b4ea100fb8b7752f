namespace WSM.ViewModels.Configuration
{
    /// <summary>
    /// The remote management account and which remote tools (RDP, DameWare, MSRA) are offered.
    /// </summary>
    public class RemoteServiceAccountViewModel
    {
        public string RemoteUser { get; set; }
        public string RemotePassword { get; set; }
        public bool Rdp { get; set; }
        public bool DameWare { get; set; }
        public bool MSRA { get; set; }
    }
}
