// AWS stand-in: what every replacement client shares: which account and region it speaks for, the lock, and turning results and errors into Tasks.
using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using Amazon.Runtime.Internal;

namespace AwsStandIn
{
    /// <summary>
    /// Base of the replacement clients. The account is the one the state file's "AccessKeys" maps the
    /// credentials' access key to, else AWS_STANDIN_ACCOUNT, else the file's "DefaultAccount", else
    /// 123456789012. The region is the config's RegionEndpoint, else AWS_REGION, else us-east-1.
    /// </summary>
    public abstract class StandInClient : IDisposable
    {
        private readonly AWSCredentials _credentials;
        private string _account;

        protected StandInClient(AWSCredentials credentials, ClientConfig config)
        {
            _credentials = credentials;
            ClientConfig = config ?? throw new ArgumentNullException(nameof(config));
        }

        protected ClientConfig ClientConfig { get; }

        public IClientConfig Config => ClientConfig;

        public string AccountId => _account ??= StandInState.ResolveAccount(AccessKey());

        public string RegionName
        {
            get
            {
                var region = ClientConfig.RegionEndpoint?.SystemName;
                if (string.IsNullOrEmpty(region)) region = Environment.GetEnvironmentVariable("AWS_REGION");
                if (string.IsNullOrEmpty(region)) region = Environment.GetEnvironmentVariable("AWS_DEFAULT_REGION");
                return string.IsNullOrEmpty(region) ? "us-east-1" : region;
            }
        }

        private string AccessKey()
        {
            // Only credentials that hold their keys are read; others (role, profile) would call out.
            try
            {
                if (_credentials is BasicAWSCredentials || _credentials is SessionAWSCredentials)
                    return _credentials.GetCredentials()?.AccessKey;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>Runs <paramref name="body"/> on this client's region state under the lock; errors become faulted tasks.</summary>
        protected Task<T> Call<T>(Func<RegionState, T> body, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<T>(cancellationToken);
            try
            {
                lock (StandInState.Gate)
                {
                    var region = StandInState.Region(AccountId, RegionName);
                    region.Settle();
                    return Task.FromResult(Stamp(body(region)));
                }
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }

        /// <summary>Like <see cref="Call{T}"/> on the account's state outside regions.</summary>
        protected Task<T> CallAccount<T>(Func<AccountState, T> body, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<T>(cancellationToken);
            try
            {
                lock (StandInState.Gate)
                {
                    return Task.FromResult(Stamp(body(StandInState.Account(AccountId))));
                }
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }

        /// <summary>Like <see cref="Call{T}"/> on the state every account shares.</summary>
        protected Task<T> CallGlobal<T>(Func<GlobalState, T> body, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<T>(cancellationToken);
            try
            {
                lock (StandInState.Gate)
                {
                    return Task.FromResult(Stamp(body(StandInState.Global)));
                }
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }

        /// <summary>Fills what the SDK's unmarshallers fill on every response: status 200 and a request id.</summary>
        private static T Stamp<T>(T result)
        {
            if (result is AmazonWebServiceResponse response)
            {
                response.HttpStatusCode = System.Net.HttpStatusCode.OK;
                response.ResponseMetadata ??= new ResponseMetadata { RequestId = Guid.NewGuid().ToString() };
            }
            return result;
        }

        public string Arn(string service, string resource) => $"arn:aws:{service}:{RegionName}:{AccountId}:{resource}";

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>Defaults the replacement configs hand to AWSSDK.Core's ClientConfig.</summary>
    public static class StandInDefaults
    {
        public static readonly IDefaultConfigurationProvider Provider = new DefaultConfigurationProvider(new IDefaultConfiguration[]
        {
            new DefaultConfiguration { Name = DefaultConfigurationMode.Standard, RetryMode = RequestRetryMode.Standard },
        });

        /// <summary>The endpoint the config would name; the stand-in never sends anything to it.</summary>
        public static Endpoint Endpoint(ClientConfig config, string endpointPrefix)
        {
            if (!string.IsNullOrEmpty(config.ServiceURL)) return new Endpoint(config.ServiceURL);
            var region = config.RegionEndpoint?.SystemName ?? "us-east-1";
            return new Endpoint($"https://{endpointPrefix}.{region}.amazonaws.com");
        }
    }

    /// <summary>Offset paging with opaque NextToken strings, as the services page their lists.</summary>
    public static class Paging
    {
        public static List<T> Page<T>(IList<T> all, string nextToken, int? max, int defaultMax, out string newNextToken, Func<string, Exception> badToken)
        {
            var start = 0;
            if (!string.IsNullOrEmpty(nextToken))
            {
                if (!TryDecode(nextToken, out start) || start < 0 || start > all.Count)
                    throw badToken("The next token is not valid: " + nextToken);
            }
            var size = max.HasValue && max.Value > 0 ? max.Value : defaultMax;
            var page = all.Skip(start).Take(size).ToList();
            var next = start + page.Count;
            newNextToken = next < all.Count ? Encode(next) : null;
            return page;
        }

        public static string Encode(int offset) =>
            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("standin:" + offset));

        public static bool TryDecode(string token, out int offset)
        {
            offset = 0;
            try
            {
                var text = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(token));
                return text.StartsWith("standin:") && int.TryParse(text.Substring(8), out offset);
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    /// <summary>Builds service exceptions the way the SDK's unmarshallers fill them.</summary>
    public static class StandInErrors
    {
        public static T Make<T>(string message, string errorCode, System.Net.HttpStatusCode status = System.Net.HttpStatusCode.BadRequest)
            where T : AmazonServiceException
        {
            return (T)Activator.CreateInstance(typeof(T), message, ErrorType.Sender, errorCode, Guid.NewGuid().ToString(), status);
        }
    }
}
