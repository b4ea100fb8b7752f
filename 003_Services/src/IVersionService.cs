/*
 * Fetches the latest system version information asynchronously; the result is nullable, so callers
 * must handle null.
 */
using Models.Dto;

namespace Services;

public interface IVersionService
{
    Task<SystemInformation?> GetLatestVersionAsync();
}
