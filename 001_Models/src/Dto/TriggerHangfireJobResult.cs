namespace Models.Dto
{
    /// <summary>
    /// Outcome of triggering a recurring job now. Message is shown to the user.
    /// </summary>
    public class TriggerHangfireJobResult
    {
        public bool Success { get; set; }
        public string JobId { get; set; }
        public string Message { get; set; }
    }
}
