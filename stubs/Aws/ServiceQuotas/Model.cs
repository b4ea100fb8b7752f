// Replacement for AWSSDK.ServiceQuotas (not served here): requests, responses, model types, paginator and exceptions the code uses.
using Amazon.Runtime;

namespace Amazon.ServiceQuotas.Model
{
    public class ServiceQuota
    {
        public string QuotaArn { get; set; }
        public string QuotaCode { get; set; }
        public string QuotaName { get; set; }
        public string ServiceCode { get; set; }
        public string ServiceName { get; set; }
        public string Unit { get; set; }
        public double? Value { get; set; }
    }

    public class ListServiceQuotasRequest : AmazonWebServiceRequest
    {
        public int? MaxResults { get; set; }
        public string NextToken { get; set; }
        public string QuotaCode { get; set; }
        public string ServiceCode { get; set; }
    }

    public class ListServiceQuotasResponse : AmazonWebServiceResponse
    {
        public string NextToken { get; set; }
        public List<ServiceQuota> Quotas { get; set; } = AWSConfigs.InitializeCollections ? new List<ServiceQuota>() : null;
    }

    public interface IServiceQuotasPaginatorFactory
    {
        IListServiceQuotasPaginator ListServiceQuotas(ListServiceQuotasRequest request);
    }

    public interface IListServiceQuotasPaginator : IPaginator<ListServiceQuotasResponse>
    {
        IPaginatedEnumerable<ListServiceQuotasResponse> Responses { get; }
        IPaginatedEnumerable<ServiceQuota> Quotas { get; }
    }

    internal sealed class ListServiceQuotasPaginator : AwsStandIn.StandInPaginator<ListServiceQuotasResponse>, IListServiceQuotasPaginator
    {
        public ListServiceQuotasPaginator(IAmazonServiceQuotas client, ListServiceQuotasRequest request)
            : base(request.NextToken, (token, ct) => { request.NextToken = token; return client.ListServiceQuotasAsync(request, ct); }, r => r.NextToken)
        {
            Quotas = new PaginatedResultKeyResponse<ListServiceQuotasResponse, ServiceQuota>(this, r => r.Quotas ?? new List<ServiceQuota>());
        }

        public IPaginatedEnumerable<ServiceQuota> Quotas { get; }
    }

    internal sealed class ServiceQuotasPaginatorFactory : IServiceQuotasPaginatorFactory
    {
        private readonly IAmazonServiceQuotas _client;

        public ServiceQuotasPaginatorFactory(IAmazonServiceQuotas client) => _client = client;

        public IListServiceQuotasPaginator ListServiceQuotas(ListServiceQuotasRequest request) => new ListServiceQuotasPaginator(_client, request);
    }

    public class NoSuchResourceException : AmazonServiceQuotasException
    {
        public NoSuchResourceException(string message) : base(message) { }

        public NoSuchResourceException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class IllegalArgumentException : AmazonServiceQuotasException
    {
        public IllegalArgumentException(string message) : base(message) { }

        public IllegalArgumentException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class InvalidPaginationTokenException : AmazonServiceQuotasException
    {
        public InvalidPaginationTokenException(string message) : base(message) { }

        public InvalidPaginationTokenException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
