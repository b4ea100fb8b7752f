namespace Models.Dto
{
    /// <summary>
    /// One pool user over a volume, memory or processor threshold.
    /// </summary>
    public class WorkSpacePoolAlert
    {
        public string UserId { get; set; }
        public string ComputerName { get; set; }
        public string InstanceId { get; set; }
        public string Issue { get; set; }
    }
}
