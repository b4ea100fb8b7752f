/*
 * Declares an async record of a rate-exceeded event, keyed by account, region, service and method.
 */
namespace Services.RateException;

public interface IRateExceededLogService {
    ValueTask LogRateExceededAsync(
        string accountId,
        string regionId,
        string service,
        string method,
        CancellationToken cancellationToken = default);
}
