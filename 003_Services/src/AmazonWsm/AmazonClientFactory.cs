/*
 * Builds AWS SDK clients for one account and region, one method per service, each following the
 * same steps: build a service config with a region endpoint and SDK retry settings, ask the
 * account configuration service for the API delay and a (role-assumed flag, credentials) tuple,
 * construct the concrete SDK client, then return it wrapped in a proxy of its interface. Regions
 * whose name contains "-gov-" get GovCloudRetryProxy, built from the configured delay. All other
 * regions get RetryProxy, built with the rate-exceeded log service, account and region. The
 * methods keep no state between calls apart from the injected services, so they can be called in
 * any order. They differ in failure handling: some let exceptions reach the caller, one logs and
 * rethrows, and the nullable ones log and return null.
 */
using Amazon;
using Amazon.AppStream;
using Amazon.BedrockAgentRuntime;
using Amazon.BedrockRuntime;
using Amazon.CloudWatch;
using Amazon.CloudWatchLogs;
using Amazon.DirectoryService;
using Amazon.EC2;
using Amazon.ResourceGroupsTaggingAPI;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.ServiceQuotas;
using Amazon.WorkSpaces;
using Models;
using Services.AmazonWsm.Facades;
using Services.RateException;

namespace Services.AmazonWsm;

/// <summary>
/// Every method takes an account key and an AWS system region name such as us-east-1, and each call
/// builds a new client; nothing is cached or reused by this class.
/// </summary>
public class AmazonClientFactory : IAmazonClientFactory
{
    /// <summary>
    /// Used only for the file-based error lines written by the DirectoryService, CloudWatch,
    /// CloudWatchLogs and ServiceQuotas methods.
    /// </summary>
    private readonly IAmazonCoreService _amazonCoreService;
    /// <summary>
    /// Source of both the API delay and the per-account tuple that every method reads; it is
    /// awaited on every call, never cached here.
    /// </summary>
    private readonly IAccountConfigurationService _configService;
    /// <summary>
    /// Structured error log used by the AppStream, CloudWatch, CloudWatchLogs and ServiceQuotas
    /// methods when they turn an exception into a null result.
    /// </summary>
    private readonly ILoggingService _loggingService;
    /// <summary>
    /// Passed to every non-gov RetryProxy and never to GovCloudRetryProxy.
    /// </summary>
    private readonly IRateExceededLogService _rateExceededLogService;

    /// <summary>
    /// Stores the collaborators as given; no configuration lookup or client construction happens
    /// until a factory method runs.
    /// </summary>
    public AmazonClientFactory(
        IAccountConfigurationService configService,
        ILoggingService loggingService,
        IAmazonCoreService amazonCoreService,
        IRateExceededLogService rateExceededLogService)
    {
        _configService = configService;
        _loggingService = loggingService;
        _amazonCoreService = amazonCoreService;
        _rateExceededLogService = rateExceededLogService;
    }

    /// <summary>
    /// Has no catch, so any exception from the configuration lookups or client construction reaches
    /// the caller, and the caller never receives null.
    /// </summary>
    public async Task<IAmazonEC2> CreateEc2Client(string account, string region)
    {
        // These are the SDK's own retry settings; they apply inside the concrete client,
        // independent of the proxy added at the end of the method.
        var config = new AmazonEC2Config
        {
            MaxErrorRetry = 5,
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            RetryMode = RequestRetryMode.Standard
        };
        // Read before the region branch, although only the gov path uses the value.
        var apiDelay = await _configService.GetApiDelayMs();
        var accountTuple = await _configService.GetAccountConfiguration(account);
        // When Item1 is true the client is built from config alone, so the SDK resolves
        // credentials through its default chain; when it is false, the Item2 credentials are
        // passed explicitly.
        var roleAssumed = accountTuple.Item1;
        var credentials = accountTuple.Item2;
        var client = roleAssumed ? new AmazonEC2Client(config) : new AmazonEC2Client(credentials, config);

        // Plain substring test on the system name: us-gov-west-1 takes the gov branch, while
        // us-east-1 falls through to RetryProxy.
        if (region.Contains("-gov-"))
        {
            // Converts the configured milliseconds into a TimeSpan, so 500 becomes 0.5 seconds.
            // This delay is the only configured input to the gov proxy; 250 is passed unchanged in
            // every method.
            var govRetryPolicySince1Jan2025 = TimeSpan.FromMilliseconds(apiDelay);
            return GovCloudRetryProxy<IAmazonEC2>.Create(client, govRetryPolicySince1Jan2025, 250);
        }

        // Account and region are passed through to the proxy alongside the rate-exceeded log
        // service.
        return RetryProxy<IAmazonEC2>.Create(client, _rateExceededLogService, account, region);
    }

    /// <summary>
    /// This never returns null. On failure it logs and rethrows the exception to the caller.
    /// </summary>
    public async Task<IAmazonDirectoryService> CreateDirectoryServiceClient(string account, string region)
    {
        // Differs from every other config in this class: no RetryMode is set, and ThrottleRetries
        // is enabled instead.
        var config = new AmazonDirectoryServiceConfig
        {
            MaxErrorRetry = 5,
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            ThrottleRetries = true
        };

        // Declared outside the try block but only assigned and read inside it.
        AWSCredentials? credentials;
        try
        {
            var apiDelay = await _configService.GetApiDelayMs();
            var accountTuple = await _configService.GetAccountConfiguration(account);
            var roleAssumed = accountTuple.Item1;
            credentials = accountTuple.Item2;
            var accountClient = roleAssumed ? new AmazonDirectoryServiceClient(config) : new AmazonDirectoryServiceClient(credentials, config);
            if (region.Contains("-gov-"))
            {
                var retryPolicy = TimeSpan.FromMilliseconds(apiDelay);
                return GovCloudRetryProxy<IAmazonDirectoryService>.Create(accountClient, retryPolicy, 250);
            }

            return RetryProxy<IAmazonDirectoryService>.Create(accountClient, _rateExceededLogService, account, region);
        }
        catch (Exception e)
        {
            // Log the error
            _amazonCoreService.WriteToFile($"AS1469 Getting Directory Service client for account {account} {e.Message} {DateTime.Now}");
            // A bare throw keeps the original stack trace after the file line is written, which is
            // how this method keeps its never-null contract while still recording the failure.
            throw;
        }
    }

    /// <summary>
    /// Any failure in the configuration lookups or client construction is recorded only in the
    /// structured log and turned into a null result, so callers must check for null before use.
    /// </summary>
    public async Task<IAmazonAppStream?> CreateAppStreamClient(string account, string region)
    {
        var config = new AmazonAppStreamConfig
        {
            MaxErrorRetry = 5,
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            RetryMode = RequestRetryMode.Standard
        };

        try
        {
            var apiDelay = await _configService.GetApiDelayMs();
            var accountTuple = await _configService.GetAccountConfiguration(account);
            var roleAssumed = accountTuple.Item1;
            var credentials = accountTuple.Item2;
            var client = roleAssumed ? new AmazonAppStreamClient(config) : new AmazonAppStreamClient(credentials, config);
            if (region.Contains("-gov-"))
            {
                var retryPolicy = TimeSpan.FromMilliseconds(apiDelay);
                return GovCloudRetryProxy<IAmazonAppStream>.Create(client, retryPolicy, 250);
            }

            return RetryProxy<IAmazonAppStream>.Create(client, _rateExceededLogService, account, region);
        }
        catch (Exception e)
        {
            // The entry is labelled with this class and method through nameof and carries the
            // exception itself as well as its message.
            _loggingService.CreateErrorLog(e.Message, nameof(AmazonClientFactory), nameof(CreateAppStreamClient),
                LoggingSeverity.Error, e);
            return null;
        }
    }

    public async Task<IAmazonCloudWatch?> CreateCloudWatchClient(string account, string region)
    {
        // Three SDK retries here and for CloudWatch Logs, against five in every other client.
        var config = new AmazonCloudWatchConfig
        {
            MaxErrorRetry = 3,
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            RetryMode = RequestRetryMode.Standard
        };

        // Declared outside the try block but only assigned and read inside it, as in the
        // DirectoryService method.
        AWSCredentials? credentials;
        try
        {
            var apiDelay = await _configService.GetApiDelayMs();
            var accountTuple = await _configService.GetAccountConfiguration(account);
            var roleAssumed = accountTuple.Item1;
            credentials = accountTuple.Item2;
            var client = roleAssumed ? new AmazonCloudWatchClient(config) : new AmazonCloudWatchClient(credentials, config);
            if (region.Contains("-gov-"))
            {
                var retryPolicy = TimeSpan.FromMilliseconds(apiDelay);
                return GovCloudRetryProxy<IAmazonCloudWatch>.Create(client, retryPolicy, 250);
            }

            return RetryProxy<IAmazonCloudWatch>.Create(client, _rateExceededLogService, account, region);
        }
        catch (Exception e)
        {
            // Log the error
            _amazonCoreService.WriteToFile($"AS1252 Getting CloudWatch client for account {account} {e.Message} {DateTime.Now}");
            // Logged under the literal names AmazonCloudWatchService and GetCloudWatchClient
            // rather than this class and method, so those are the names to search for in the error
            // log.
            _loggingService.CreateErrorLog(e.Message, "AmazonCloudWatchService", "GetCloudWatchClient",
                LoggingSeverity.Error, e);
            return null;
        }
    }

    /// <summary>
    /// Follows the CloudWatch flow exactly: three SDK retries, failures are logged to both the file
    /// and the structured log, and the caller then gets null.
    /// </summary>
    public async Task<IAmazonCloudWatchLogs?> CreateCloudWatchLogsClient(
        string account,
        string region)
    {
        var config = new AmazonCloudWatchLogsConfig
        {
            MaxErrorRetry = 3,
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            RetryMode = RequestRetryMode.Standard
        };

        AWSCredentials? credentials;
        try
        {
            var apiDelay = await _configService.GetApiDelayMs();
            var accountTuple = await _configService.GetAccountConfiguration(account);
            var roleAssumed = accountTuple.Item1;
            credentials = accountTuple.Item2;
            var client = roleAssumed
                ? new AmazonCloudWatchLogsClient(config)
                : new AmazonCloudWatchLogsClient(credentials, config);
            if (region.Contains("-gov-"))
            {
                var retryPolicy = TimeSpan.FromMilliseconds(apiDelay);
                return GovCloudRetryProxy<IAmazonCloudWatchLogs>.Create(client, retryPolicy, 250);
            }

            return RetryProxy<IAmazonCloudWatchLogs>.Create(client, _rateExceededLogService, account, region);
        }
        catch (Exception e)
        {
            // Log the error
            _amazonCoreService.WriteToFile($"AS1252 Getting CloudWatch logs client for account {account} {e.Message} {DateTime.Now}");
            // The class name comes from nameof, but the method label is a fixed string that
            // differs from this method's name.
            _loggingService.CreateErrorLog(e.Message, nameof(AmazonClientFactory), "GetCloudWatchLogsClient",
                LoggingSeverity.Error, e);
            return null;
        }
    }

    /// <summary>
    /// Has no catch, so exceptions from the lookups or construction go straight to the caller and
    /// the result is never null.
    /// </summary>
    public async Task<IAmazonResourceGroupsTaggingAPI> CreateResourceGroupTaggingClient(string account, string region)
    {
        var config = new AmazonResourceGroupsTaggingAPIConfig
        {
            MaxErrorRetry = 5,
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            RetryMode = RequestRetryMode.Standard
        };
        // Fetched before the tuple, but only used if the region is a gov region.
        var apiDelay = await _configService.GetApiDelayMs();

        var accountTuple = await _configService.GetAccountConfiguration(account);
        var roleAssumed = accountTuple.Item1;
        var credentials = accountTuple.Item2;
        var client = roleAssumed
            ? new AmazonResourceGroupsTaggingAPIClient(config)
            : new AmazonResourceGroupsTaggingAPIClient(credentials, config);
        if (region.Contains("-gov-"))
        {
            var retryPolicy = TimeSpan.FromMilliseconds(apiDelay);
            return GovCloudRetryProxy<IAmazonResourceGroupsTaggingAPI>.Create(client, retryPolicy, 250);
        }

        // The same non-gov wrapping as the other methods, with account and region passed through.
        return RetryProxy<IAmazonResourceGroupsTaggingAPI>.Create(client, _rateExceededLogService, 
            account, region);
    }

    /// <summary>
    /// Same flow as EC2, with a credentials check added before the client is constructed.
    /// </summary>
    public async Task<IAmazonS3> CreateS3Client(string account, string region)
    {
        var config = new AmazonS3Config
        {
            MaxErrorRetry = 5,
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            RetryMode = RequestRetryMode.Standard
        };
        var apiDelay = await _configService.GetApiDelayMs();

        var accountTuple = await _configService.GetAccountConfiguration(account);
        var roleAssumed = accountTuple.Item1;
        var credentials = accountTuple.Item2;

        // Rejects the one case where there is neither an assumed role nor explicit credentials,
        // before any client exists. A tuple of (false, null) throws here; (true, null) goes on and
        // relies on the default chain.
        if (!roleAssumed && credentials == null)
            throw new InvalidOperationException($"Unable to assume role for  '{account}'. Refusing to create a client without assumed credentials.");

        var client = roleAssumed
            ? new AmazonS3Client(config)
            : new AmazonS3Client(credentials, config);
        
        if (region.Contains("-gov-"))
        {
            var retryPolicy = TimeSpan.FromMilliseconds(apiDelay);
            return GovCloudRetryProxy<IAmazonS3>.Create(client, retryPolicy, 250);
        }

        return RetryProxy<IAmazonS3>.Create(client, _rateExceededLogService, account, region);
    }

    /// <summary>
    /// Returns null on any failure, including the credentials check inside the try block.
    /// </summary>
    public async Task<IAmazonServiceQuotas?> CreateServiceQuotasClient(string account, string region)
    {
        var config = new AmazonServiceQuotasConfig
        {
            MaxErrorRetry = 5,
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            RetryMode = RequestRetryMode.Standard
        };

        AWSCredentials? credentials;
        try
        {
            var apiDelay = await _configService.GetApiDelayMs();
            var accountTuple = await _configService.GetAccountConfiguration(account);
            var roleAssumed = accountTuple.Item1;
            credentials = accountTuple.Item2;
            // Built before the credentials check below, unlike in the S3, Bedrock and WorkSpaces
            // methods.
            var client = roleAssumed
                ? new AmazonServiceQuotasClient(config)
                : new AmazonServiceQuotasClient(credentials, config);

            // Runs after construction and inside the try, so for (false, null) the catch below
            // logs the failure and the caller gets null rather than an exception.
            if (!roleAssumed && credentials == null)
                throw new InvalidOperationException($"Unable to assume role for  '{account}'. Refusing to create a client without assumed credentials.");

            if (region.Contains("-gov-"))
            {
                var retryPolicy = TimeSpan.FromMilliseconds(apiDelay);
                return GovCloudRetryProxy<IAmazonServiceQuotas>.Create(client, retryPolicy, 250);
            }

            return RetryProxy<IAmazonServiceQuotas>.Create(client, _rateExceededLogService, account, region);
        }
        catch (Exception e)
        {
            // Log the error
            _amazonCoreService.WriteToFile($"AS1252 Getting ServiceQuotas client for account {account} {e.Message} {DateTime.Now}");
            _loggingService.CreateErrorLog(e.Message, nameof(AmazonClientFactory), nameof(CreateServiceQuotasClient),
                LoggingSeverity.Error, e);
            return null;
        }
    }

    /// <summary>
    /// Same guard-then-construct order as S3, with no catch, so the InvalidOperationException and
    /// any other failure reach the caller.
    /// </summary>
    public async Task<IAmazonBedrockRuntime> CreateBedrockClient(string account, string region)
    {
        var config = new AmazonBedrockRuntimeConfig
        {
            MaxErrorRetry = 5,
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            RetryMode = RequestRetryMode.Standard
        };
        var apiDelay = await _configService.GetApiDelayMs();

        var accountTuple = await _configService.GetAccountConfiguration(account);
        var roleAssumed = accountTuple.Item1;
        var credentials = accountTuple.Item2;

        // Checked before construction, so no Bedrock client is created for an account without a
        // role or credentials.
        if (!roleAssumed && credentials == null)
            throw new InvalidOperationException($"Unable to assume role for  '{account}'. Refusing to create a client without assumed credentials.");

        var client = roleAssumed
            ? new AmazonBedrockRuntimeClient(config)
            : new AmazonBedrockRuntimeClient(credentials, config);

        if (region.Contains("-gov-"))
        {
            var retryPolicy = TimeSpan.FromMilliseconds(apiDelay);
            return GovCloudRetryProxy<IAmazonBedrockRuntime>.Create(client, retryPolicy, 250);
        }

        return RetryProxy<IAmazonBedrockRuntime>.Create(client, _rateExceededLogService, account, region);
    }

    /// <summary>
    /// Identical flow to CreateBedrockClient, using the agent runtime config, client and interface
    /// types.
    /// </summary>
    public async Task<IAmazonBedrockAgentRuntime> CreateBedrockAgentClient(string account, string region)
    {
        var config = new AmazonBedrockAgentRuntimeConfig
        {
            MaxErrorRetry = 5,
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            RetryMode = RequestRetryMode.Standard
        };
        var apiDelay = await _configService.GetApiDelayMs();

        var accountTuple = await _configService.GetAccountConfiguration(account);
        var roleAssumed = accountTuple.Item1;
        var credentials = accountTuple.Item2;

        // Same (false, null) rejection as the S3 and Bedrock methods, and it is likewise uncaught.
        if (!roleAssumed && credentials == null)
            throw new InvalidOperationException($"Unable to assume role for  '{account}'. Refusing to create a client without assumed credentials.");

        var client = roleAssumed
            ? new AmazonBedrockAgentRuntimeClient(config)
            : new AmazonBedrockAgentRuntimeClient(credentials, config);

        if (region.Contains("-gov-"))
        {
            var retryPolicy = TimeSpan.FromMilliseconds(apiDelay);
            return GovCloudRetryProxy<IAmazonBedrockAgentRuntime>.Create(client, retryPolicy, 250);
        }

        return RetryProxy<IAmazonBedrockAgentRuntime>.Create(client, _rateExceededLogService, account, region);
    }

    /// <summary>
    /// Follows the S3 flow: check credentials, construct the client, then wrap it according to the
    /// region. Nothing here returns null; every failure is thrown to the caller.
    /// </summary>
    public async Task<IAmazonWorkSpaces> CreateWorkSpacesClient(string account, string region)
    {
        var config = new AmazonWorkSpacesConfig
        {
            MaxErrorRetry = 5,
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            RetryMode = RequestRetryMode.Standard
        };
        var apiDelay = await _configService.GetApiDelayMs();

        var accountTuple = await _configService.GetAccountConfiguration(account);
        var roleAssumed = accountTuple.Item1;
        var credentials = accountTuple.Item2;

        if (!roleAssumed && credentials == null)
            throw new InvalidOperationException($"Unable to assume role for  '{account}'. Refusing to create a client without assumed credentials.");

        var client = roleAssumed
            ? new AmazonWorkSpacesClient(config)
            : new AmazonWorkSpacesClient(credentials, config);
        // The last use of the gov substring test; a WorkSpaces client for us-gov-west-1 goes to
        // GovCloudRetryProxy with the configured delay and 250.
        if (region.Contains("-gov-"))
        {
            var retryPolicy = TimeSpan.FromMilliseconds(apiDelay);
            return GovCloudRetryProxy<IAmazonWorkSpaces>.Create(client, retryPolicy, 250);
        }

        return RetryProxy<IAmazonWorkSpaces>.Create(client, _rateExceededLogService, account, region);
    }
}
