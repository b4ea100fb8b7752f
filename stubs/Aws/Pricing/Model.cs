// Replacement for AWSSDK.Pricing (not served here): requests, responses, model types, constants and paginator the code uses.
using Amazon.Runtime;

namespace Amazon.Pricing
{
    public class FilterType : ConstantClass
    {
        public static readonly FilterType ANY_OF = new FilterType("ANY_OF");
        public static readonly FilterType CONTAINS = new FilterType("CONTAINS");
        public static readonly FilterType EQUALS = new FilterType("EQUALS");
        public static readonly FilterType NONE_OF = new FilterType("NONE_OF");
        public static readonly FilterType TERM_MATCH = new FilterType("TERM_MATCH");

        public FilterType(string value) : base(value) { }

        public static FilterType FindValue(string value) => FindValue<FilterType>(value);

        public static implicit operator FilterType(string value) => FindValue(value);
    }
}

namespace Amazon.Pricing.Model
{
    public class Filter
    {
        public string Field { get; set; }
        public FilterType Type { get; set; }
        public string Value { get; set; }
    }

    public class GetProductsRequest : AmazonWebServiceRequest
    {
        public List<Filter> Filters { get; set; } = AWSConfigs.InitializeCollections ? new List<Filter>() : null;
        public string FormatVersion { get; set; }
        public int? MaxResults { get; set; }
        public string NextToken { get; set; }
        public string ServiceCode { get; set; }
    }

    public class GetProductsResponse : AmazonWebServiceResponse
    {
        public string FormatVersion { get; set; }
        public string NextToken { get; set; }
        public List<string> PriceList { get; set; } = AWSConfigs.InitializeCollections ? new List<string>() : null;
    }

    public interface IPricingPaginatorFactory
    {
        IGetProductsPaginator GetProducts(GetProductsRequest request);
    }

    public interface IGetProductsPaginator : IPaginator<GetProductsResponse>
    {
        IPaginatedEnumerable<GetProductsResponse> Responses { get; }
        IPaginatedEnumerable<string> PriceList { get; }
    }

    internal sealed class GetProductsPaginator : AwsStandIn.StandInPaginator<GetProductsResponse>, IGetProductsPaginator
    {
        public GetProductsPaginator(IAmazonPricing client, GetProductsRequest request)
            : base(request.NextToken, (token, ct) => { request.NextToken = token; return client.GetProductsAsync(request, ct); }, r => r.NextToken)
        {
            PriceList = new PaginatedResultKeyResponse<GetProductsResponse, string>(this, r => r.PriceList ?? new List<string>());
        }

        public IPaginatedEnumerable<string> PriceList { get; }
    }

    internal sealed class PricingPaginatorFactory : IPricingPaginatorFactory
    {
        private readonly IAmazonPricing _client;

        public PricingPaginatorFactory(IAmazonPricing client) => _client = client;

        public IGetProductsPaginator GetProducts(GetProductsRequest request) => new GetProductsPaginator(_client, request);
    }

    /// <summary>
    /// Unlike the SDK's exceptions, this one and InvalidNextTokenException have no constructor that
    /// takes an inner exception.
    /// </summary>
    public class InvalidParameterException : AmazonPricingException
    {
        public InvalidParameterException(string message) : base(message) { }

        public InvalidParameterException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }

    public class InvalidNextTokenException : AmazonPricingException
    {
        public InvalidNextTokenException(string message) : base(message) { }

        public InvalidNextTokenException(string message, ErrorType errorType, string errorCode, string requestId, System.Net.HttpStatusCode statusCode)
            : base(message, errorType, errorCode, requestId, statusCode) { }
    }
}
