namespace Models.Dto
{
    /// <summary>
    /// A login or disconnect derived from the UserConnected metric. EventType is "Login" or
    /// "Disconnect".
    /// </summary>
    public class CWConnectionEvent
    {
        public string EventType { get; set; }
        public DateTime EventTime { get; set; }
    }
}
