using Models.Dto.ApiQueue;

namespace Services
{
    /// <summary>
    /// A background queue that can report its counters for the status page.
    /// </summary>
    public interface IQueueMonitor
    {
        QueueMonitorDto GetSnapshot();
    }
}
