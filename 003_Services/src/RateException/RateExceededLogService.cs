/*
 * Queues rate-exceeded records in memory and writes them to the database in batches from a hosted
 * background loop. Any number of callers enqueue through LogRateExceededAsync into a bounded
 * channel with a single reader. ExecuteAsync takes up to 50 records on each 15-second tick and
 * saves them through a fresh context from the factory. On shutdown, whatever is still queued is
 * flushed in batches without a cancellation token.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Models;
using Models.Context;

namespace Services.RateException;

public class RateExceededLogService : BackgroundService, IRateExceededLogService
{
    private readonly IDbContextFactory<WsmContext> _contextFactory;
    /// <summary>
    /// Holds up to 5,000 records. When it is full, the oldest queued record is dropped to make
    /// room. SingleReader holds because only ExecuteAsync reads.
    /// </summary>
    private readonly Channel<RateExceededLog> _channel;

    private const int BatchSize = 50;
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(15);

    public RateExceededLogService(
        IDbContextFactory<WsmContext> contextFactory)
    {
        _contextFactory = contextFactory;

        _channel = Channel.CreateBounded<RateExceededLog>(
            new BoundedChannelOptions(5_000)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false
            });
    }

    public ValueTask LogRateExceededAsync(
        string accountId,
        string regionId,
        string service,
        string method,
        CancellationToken cancellationToken = default)
    {
        var log = new RateExceededLog()
        {
            TimeStamp = DateTime.UtcNow,
            Account = accountId,
            Region = regionId,
            Exceeded = true,
            ServiceName = service,
            MethodName = method
        };
        // With DropOldest the write does not wait for space, so under a burst of more than 5,000
        // unsaved records the earliest ones are lost.
        return _channel.Writer.WriteAsync(log, cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var batch = new List<RateExceededLog>(BatchSize);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var timer = new PeriodicTimer(FlushInterval);
                while (await timer.WaitForNextTickAsync(stoppingToken))
                {
                    // At most BatchSize records are taken per tick, and the rest wait for later
                    // ticks; for example, 120 queued records are saved over three ticks as 50, 50
                    // and 20.
                    while (batch.Count < BatchSize && _channel.Reader.TryRead(out var log))
                        batch.Add(log);

                    if (batch.Count > 0)
                    {
                        await FlushAsync(batch, stoppingToken);
                        // The batch is cleared only after a successful save. If FlushAsync throws,
                        // its records stay in the batch and are saved on a later tick before any
                        // new reads.
                        batch.Clear();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation of stoppingToken leaves the loop and falls through to the shutdown
                // drain below.
                break;
            }
            catch
            {
                // Other failures, such as a database error, pause for 5 seconds and then start a
                // new timer while keeping the unsaved batch.
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
        }

        // Drain whatever is left on shutdown
        while (_channel.Reader.TryRead(out var log))
        {
            batch.Add(log);
            // The drain saves in chunks of 50 with CancellationToken.None, so the stopping token
            // cannot abort these final saves.
            if (batch.Count >= BatchSize)
            {
                await FlushAsync(batch, CancellationToken.None);
                batch.Clear();
            }
        }

        if (batch.Count > 0)
            await FlushAsync(batch, CancellationToken.None);
    }

    private async Task FlushAsync(List<RateExceededLog> logs, CancellationToken cancellationToken)
    {
        // Each flush uses its own short-lived context, so tracked entities never carry over from
        // one batch to the next.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        db.RateExceededLogs.AddRange(logs);
        await db.SaveChangesAsync(cancellationToken);
    }
}
