/*
 * Makes a Hangfire job method hold a named storage-level distributed lock for its whole run, so
 * jobs sharing a resource name never execute at once. OnPerforming takes the lock and stores it in
 * the per-job context items, and OnPerformed reads it back from those items and disposes it, which
 * releases the lock.
 */
using Hangfire.Common;
using Hangfire.Server;
using System;

namespace Services.Helpers
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class AwsSchedulerLockAttribute : JobFilterAttribute, IServerFilter
    {
        private const string LockItemKey = "AwsSchedulerLockAttribute.DistributedLock";

        private readonly string _resource;
        private readonly int _acquisitionTimeoutSeconds;

        public AwsSchedulerLockAttribute(string resource = "wsm:aws-scheduler", int acquisitionTimeoutSeconds = 900)
        {
            if (string.IsNullOrWhiteSpace(resource))
            {
                throw new ArgumentException("A distributed lock resource is required.", nameof(resource));
            }

            if (acquisitionTimeoutSeconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(acquisitionTimeoutSeconds));
            }

            _resource = resource;
            _acquisitionTimeoutSeconds = acquisitionTimeoutSeconds;
            // A negative order makes Hangfire run this filter ahead of filters left at the default
            // order, so the lock is already held when they perform.
            Order = -1;
        }

        public void OnPerforming(PerformingContext filterContext)
        {
            ArgumentNullException.ThrowIfNull(filterContext);

            // Waits up to the timeout, which is 900 seconds (15 minutes) by default. If the lock
            // is still taken after that, Hangfire throws and the job method never runs.
            var distributedLock = filterContext.Connection.AcquireDistributedLock(
                _resource,
                TimeSpan.FromSeconds(_acquisitionTimeoutSeconds));

            filterContext.Items[LockItemKey] = distributedLock;
        }

        public void OnPerformed(PerformedContext filterContext)
        {
            ArgumentNullException.ThrowIfNull(filterContext);

            // There is nothing to release when OnPerforming failed before it stored a lock.
            if (!filterContext.Items.TryGetValue(LockItemKey, out var lockItem))
            {
                return;
            }

            if (lockItem is IDisposable distributedLock)
            {
                distributedLock.Dispose();
            }
        }
    }
}
