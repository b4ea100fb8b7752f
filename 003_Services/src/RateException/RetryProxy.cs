/*
 * Wraps a client instance of interface T in a DispatchProxy so its asynchronous calls are retried
 * by AwsRetryHandler. Methods returning Task or Task<TResult> are run through
 * ExecuteWithRetryAsync with a callback that records throttling against the stored account and
 * region. Calls with any other return type go straight to the wrapped instance without retry.
 * Instances must come from Create, which sets the target and logging context on the proxy
 * DispatchProxy builds.
 */
using System.Reflection;
using Services.AmazonWsm.Facades;

namespace Services.RateException;

/// <summary>
/// A DispatchProxy that wraps an existing client instance and injects retry logic.
/// </summary>
public class RetryProxy<T> : DispatchProxy where T : class
{
    private T _decorated = null!;
    private IRateExceededLogService? _rateExceededLogService;
    private string? _accountId;
    private string? _regionId;

    /// <summary>
    /// The log service, account and region may be null. With no log service, throttling is simply
    /// not recorded.
    /// </summary>
    public void SetParameters(T decorated, IRateExceededLogService? rateExceededLogService, string? accountId, string? regionId)
    {
        _decorated = decorated;
        _rateExceededLogService = rateExceededLogService;

        _accountId = accountId;
        _regionId = regionId;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        var returnType = targetMethod!.ReturnType;

        // Handle async methods (Task<T>)
        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var taskType = returnType.GetGenericArguments()[0];
            var method = typeof(RetryProxy<T>).GetMethod(nameof(InvokeGenericAsync), BindingFlags.Instance | BindingFlags.NonPublic)!;
            var genericMethod = method.MakeGenericMethod(taskType);
            // TResult is only known at run time, so InvokeGenericAsync is closed over it by
            // reflection. The returned object is then the Task<TResult> the caller expects.
            return genericMethod.Invoke(this, new object?[] { targetMethod, args });
        }

        // Handle async methods (Task)
        if (returnType == typeof(Task))
        {
            return AwsRetryHandler.ExecuteWithRetryAsync(
                () => (Task)targetMethod.Invoke(_decorated, args)!,
                ex => OnThrottledAsync(ex, targetMethod)
            );
        }

        // Synchronous methods
        return targetMethod.Invoke(_decorated, args);
    }

    private async Task<TResult> InvokeGenericAsync<TResult>(MethodInfo targetMethod, object?[]? args)
    {
        return await AwsRetryHandler.ExecuteWithRetryAsync(
            async () =>
            {
                // The lambda calls the target again each time it runs, so every attempt is a new
                // request.
                var task = (Task<TResult>)targetMethod.Invoke(_decorated, args)!;
                return await task;
            },
            ex => OnThrottledAsync(ex, targetMethod)
        );
    }

    /// <summary>
    /// Receives the AmazonServiceException from the retry handler and writes one rate-exceeded
    /// entry. The entry holds T's type name and the method name.
    /// </summary>
    private async Task OnThrottledAsync(Amazon.Runtime.AmazonServiceException ex, MethodInfo targetMethod)
    {
        if (_rateExceededLogService == null) return;

        var proxiedType = typeof(T).Name;
        var methodName = targetMethod?.Name;

        await _rateExceededLogService.LogRateExceededAsync(_accountId, _regionId, proxiedType, methodName);
    }

    /// <summary>
    /// Factory method to create the proxy.
    /// </summary>
    public static T Create(T decorated, IRateExceededLogService? rateExceededLogService, string? accountId, string? regionId)
    {
        var proxy = Create<T, RetryProxy<T>>() as RetryProxy<T>;
        proxy!.SetParameters(decorated, rateExceededLogService, accountId, regionId);
        return (T)(object)proxy;
    }
}
