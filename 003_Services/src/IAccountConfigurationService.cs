/*
 * Supplies per-account AWS credentials with the mcaEnabled flag, an API delay in milliseconds, and
 * an optional master account.
 */
using Amazon.Runtime;
using Models;

namespace Services
{
    public interface IAccountConfigurationService
    {
        Task<(bool mcaEnabled, AWSCredentials awsCrededentials)> GetAccountConfiguration(string accountId);
        public Task<int> GetApiDelayMs();

        Task<AWSAccount?> GetAwsMasterAccountAsync();
    }
}
