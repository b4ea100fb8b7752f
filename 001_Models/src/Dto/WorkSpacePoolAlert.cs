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

        /// <summary>
        /// The value the threshold function returned for the user (AlertResult.Result).
        /// </summary>
        public int Result { get; set; }
        public AlertType AlertType { get; set; }
    }
}
