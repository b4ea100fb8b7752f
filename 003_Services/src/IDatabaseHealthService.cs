/*
 * Produces database health and diagnostics reports asynchronously, each cancellable through ct.
 */
using System.Threading.Tasks;
using Models.Dto;

namespace Services
{
    public interface IDatabaseHealthService
    {
        Task<DatabaseHealthReport> GetHealthAsync(CancellationToken ct = default);
        Task<DatabaseDiagnosticsReport> GetDiagnosticsAsync(CancellationToken ct = default);

    }
}
