namespace Models.Dto
{
    /// <summary>
    /// Outcome of deleting a scheduled job. Message is shown to the user.
    /// </summary>
    public class DeleteHangfireJobResult
    {
        public bool Success { get; set; }
        public string JobId { get; set; }
        public string Message { get; set; }
    }
}
