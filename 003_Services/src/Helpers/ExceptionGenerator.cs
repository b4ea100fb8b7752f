using System.Threading.Tasks;

namespace Services.Helpers;

/// <summary>
/// Provides a method to generate an asynchronous exception, which is a task that faults immediately upon execution.
/// </summary>
/// <remarks>ExceptionGenerator is typically used in scenarios such as testing asynchronous exception handling,
/// error propagation in async pipelines, or simulating failure conditions in background tasks. All methods in this
/// class are thread-safe and do not maintain any state.</remarks>
public sealed class ExceptionGenerator
{
    /// <summary>
    /// Generates a task that always faults with an exception.
    /// </summary>
    /// <remarks>This method is useful for testing error handling in asynchronous code. The returned task will
    /// always be in a faulted state, allowing developers to simulate failure scenarios.</remarks>
    /// <returns>A task that is guaranteed to be in a faulted state, containing an exception when awaited.</returns>
    public async Task GenerateException()
    {
        // Because the method is async, the exception is stored on the returned task rather than
        // thrown at the call site. Callers see it only when they await the task.
        throw new System.Exception("This is a generated exception for testing purposes.");
    }
}
