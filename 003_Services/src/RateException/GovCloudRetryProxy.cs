using System.Reflection;
using Services.AmazonWsm.Facades;

namespace Services.RateException;

/// <summary>
/// A DispatchProxy that wraps an existing client instance and injects GovCloud retry and execution delay.
/// </summary>
public class GovCloudRetryProxy<T> : DispatchProxy where T : class
{
    private T _decorated = null!;
    private TimeSpan _baseDelay;
    private int _jitterMs;
    private static readonly ThreadLocal<Random> _random = new(() => new Random());

    public void SetParameters(T decorated, TimeSpan baseDelay, int jitterMs)
    {
        _decorated = decorated ?? throw new ArgumentNullException(nameof(decorated));
        _baseDelay = baseDelay;
        _jitterMs = jitterMs;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        // Only Task and Task<T> returns are retried. Every other return type, ValueTask included,
        // runs once and then blocks the caller for the delay.
        var returnType = targetMethod!.ReturnType;

        // Handle async methods (Task<T>)
        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var taskType = returnType.GetGenericArguments()[0];
            // TResult is known only at run time, so the generic helper is closed over it by
            // reflection.
            var method = typeof(GovCloudRetryProxy<T>).GetMethod(nameof(InvokeGenericAsync), BindingFlags.Instance | BindingFlags.NonPublic)!;
            var genericMethod = method.MakeGenericMethod(taskType);
            return genericMethod.Invoke(this, new object?[] { targetMethod, args });
        }

        // Handle async methods (Task)
        if (returnType == typeof(Task))
        {
            return InvokeAsync(targetMethod, args);
        }

        // Synchronous methods: invoke directly, then apply the pacing delay
        var result = targetMethod.Invoke(_decorated, args);

        // Block on the delay for synchronous calls
        ApplyDelay().GetAwaiter().GetResult();

        return result;
    }

    private async Task InvokeAsync(MethodInfo targetMethod, object?[]? args)
    {
        await AwsRetryHandler.ExecuteWithRetryAsync(() => (Task)targetMethod.Invoke(_decorated, args)!);
        // The pacing delay follows a completed call. If the call still throws, the exception
        // propagates and no delay is applied.
        await ApplyDelay();
    }

    private async Task<TResult> InvokeGenericAsync<TResult>(MethodInfo targetMethod, object?[]? args)
    {
        var result = await AwsRetryHandler.ExecuteWithRetryAsync(async () =>
        {
            var task = (Task<TResult>)targetMethod.Invoke(_decorated, args)!;
            return await task;
        });

        await ApplyDelay();
        return result;
    }

    private Task ApplyDelay()
    {
        // Next excludes its upper bound, so a 200 ms base with jitter 100 gives 200 to 299 ms.
        // ThreadLocal gives each thread its own Random.
        var jitter = _jitterMs > 0 ? _random.Value!.Next(0, _jitterMs) : 0;
        var totalDelay = _baseDelay + TimeSpan.FromMilliseconds(jitter);

        // Only delay if the duration is strictly greater than zero
        return totalDelay > TimeSpan.Zero ? Task.Delay(totalDelay) : Task.CompletedTask;
    }

    /// <summary>
    /// Factory method to create the proxy.
    /// </summary>
    public static T Create(T decorated, TimeSpan baseDelay, int jitterMs)
    {
        // DispatchProxy constructs the instance without arguments, so parameters are set
        // afterwards. T must be an interface.
        var proxy = Create<T, GovCloudRetryProxy<T>>() as GovCloudRetryProxy<T>;
        proxy!.SetParameters(decorated, baseDelay, jitterMs);
        return (T)(object)proxy;
    }
}
