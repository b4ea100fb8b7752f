namespace Models.AnomalyDetection.Context
{
    /// <summary>
    /// The detection run's shared state, passed to every anomaly metric detector in turn.
    /// </summary>
    public class AnomalyDetectionContext
    {
    }
}
