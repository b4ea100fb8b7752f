/*
 * Processes agent heartbeats together with a shared-key header, and writes messages to a file.
 */
using System.Threading.Tasks;
using Models;

namespace Services
{
    public interface IAgentHeartbeatService
    {
        Task<HeartbeatResponse> ProcessHeartbeatAsync(HeartbeatRequest request, string sharedKeyHeader);
        void WriteToFile(string message);
    }
}
