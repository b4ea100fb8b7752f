/*
 * Runs as a Hangfire server filter before each job. It looks for LoadGuardShouldSkipAttribute on
 * the job method first and then on its declaring type. If it finds one, it resolves
 * IBackgroundLoadGuardService in a new scope and asks it whether to skip a job name built from the
 * attribute and, optionally, one argument value. A true answer sets Canceled, so Hangfire does not
 * run the job body. Jobs without the attribute pass through with no service lookup. OnPerformed
 * does nothing.
 */
using Hangfire.Common;
using Hangfire.Server;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace Services.LoadGuard
{
    public sealed class LoadGuardServerFilter : IServerFilter
    {
        private readonly IServiceScopeFactory _scopeFactory;

        public LoadGuardServerFilter(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        public void OnPerforming(PerformingContext context)
        {
            var attribute = GetAttribute(
                context.BackgroundJob.Job);

            if (attribute is null)
            {
                return;
            }

            // A scope per check lets scoped services be resolved here and disposed as soon as the
            // decision is made.
            using var scope = _scopeFactory.CreateScope();

            var loadGuard = scope.ServiceProvider
                .GetRequiredService<IBackgroundLoadGuardService>();

            var jobName = BuildJobName(
                context.BackgroundJob.Job,
                attribute);

            var shouldSkip = loadGuard.ShouldSkip(
                jobName,
                attribute.IsCritical,
                attribute.QueueName);

            if (shouldSkip)
            {
                context.Canceled = true;
            }
        }

        public void OnPerformed(PerformedContext context)
        {
        }

        private static LoadGuardShouldSkipAttribute? GetAttribute(
            Job job)
        {
            var method = job.Method;

            var methodAttribute = method
                .GetCustomAttributes(
                    typeof(LoadGuardShouldSkipAttribute),
                    inherit: true)
                .OfType<LoadGuardShouldSkipAttribute>()
                .FirstOrDefault();

            // An attribute on the method takes priority, so it can override one placed on the
            // class.
            if (methodAttribute is not null)
            {
                return methodAttribute;
            }

            var type = method.DeclaringType;

            if (type is null)
            {
                return null;
            }

            return type
                .GetCustomAttributes(
                    typeof(LoadGuardShouldSkipAttribute),
                    inherit: true)
                .OfType<LoadGuardShouldSkipAttribute>()
                .FirstOrDefault();
        }

        /// <summary>
        /// Appends one argument's value to the attribute's JobName. For example, with JobName
        /// "Recalc" and ArgumentName "computerName" matching parameter 1 whose argument is "PC01",
        /// the result is "Recalc-PC01". The parameter name is matched ignoring case; the base name
        /// is returned when no parameter matches or the value is null.
        /// </summary>
        private static string BuildJobName(
            Job job,
            LoadGuardShouldSkipAttribute attribute)
        {
            var baseName = attribute.JobName;

            if (string.IsNullOrWhiteSpace(
                attribute.ArgumentName))
            {
                return baseName;
            }

            var parameters = job.Method.GetParameters();

            for (var i = 0; i < parameters.Length; i++)
            {
                if (!string.Equals(
                    parameters[i].Name,
                    attribute.ArgumentName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Guards against a job whose argument list is shorter than its parameter list,
                // which is treated like a null value.
                var value = job.Args.Count > i
                    ? job.Args[i]
                    : null;

                if (value is null)
                {
                    return baseName;
                }

                return $"{baseName}-{value}";
            }

            return baseName;
        }
    }
}
