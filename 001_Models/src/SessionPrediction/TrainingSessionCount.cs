/*
 * Holds one dated observation; its float Count is the input column the ML forecaster reads.
 */
namespace Models.SessionPrediction
{
    public class TrainingSessionCount
    {
        public DateTime Date { get; set; }
        public float Count { get; set; }
    }
}
