namespace Models.Dto
{
    /// <summary>
    /// What a session ran: a named bundle of a given type and its program.
    /// </summary>
    public class AppStreamBundle
    {
        public string BundleName { get; set; }
        public string BundleType { get; set; }
        public AppStreamFleetProgramDto AppStreamProgram { get; set; }
    }

    public class AppStreamFleetProgramDto
    {
        public int Id { get; set; }
        public string FleetName { get; set; }
        public string ProgramName { get; set; }
        public string DisplayName { get; set; }
        public bool IsPrimary { get; set; }
    }
}
