/*
 * Holds a cached value together with its creation and expiry times.
 */
namespace WSM.Helpers;

public class CacheEntry<T>
{
    public T Value { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime ExpiresAt { get; init; }
    /// <summary>
    /// Compared against local DateTime.Now, and clamped to zero once the expiry has passed instead
    /// of going negative.
    /// </summary>
    public TimeSpan TimeRemaining => ExpiresAt - DateTime.Now is var remaining && remaining > TimeSpan.Zero
        ? remaining : TimeSpan.Zero;
    public bool IsExpired => DateTime.Now >= ExpiresAt;
}
