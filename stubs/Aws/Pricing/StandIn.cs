// AWS stand-in for the Price List service: the products held for every account, and GetProducts filtering and paging over them.
using System.Text.Json;
using Amazon.Pricing;
using Amazon.Pricing.Model;

namespace AwsStandIn
{
    /// <summary>One price list entry: its service code and the product document AWS returns (product, terms …).</summary>
    public class PriceListProduct
    {
        public string ServiceCode { get; set; }
        public JsonElement Document { get; set; }
    }

    public partial class GlobalState
    {
        /// <summary>
        /// GetProducts answers only from the products placed in this list, which every account
        /// shares, whereas the real Price List service returns the catalog that AWS publishes.
        /// </summary>
        public List<PriceListProduct> PriceList { get; set; } = new();
    }
}

namespace Amazon.Pricing
{
    using AwsStandIn;

    public partial interface IAmazonPricing
    {
        IPricingPaginatorFactory Paginators { get; }

        Task<GetProductsResponse> GetProductsAsync(GetProductsRequest request, CancellationToken cancellationToken = default);
    }

    public partial class AmazonPricingClient
    {
        private IPricingPaginatorFactory _paginators;

        public IPricingPaginatorFactory Paginators => _paginators ??= new PricingPaginatorFactory(this);

        public Task<GetProductsResponse> GetProductsAsync(GetProductsRequest request, CancellationToken cancellationToken = default) =>
            CallGlobal(g => StandIn.GetProducts(g, request), cancellationToken);
    }

    /// <summary>
    /// GetProducts: the products of ServiceCode whose fields match every filter (TERM_MATCH and EQUALS
    /// are exact, case-insensitive; CONTAINS is a substring; ANY_OF / NONE_OF take comma-separated
    /// values). A field is looked up in product.attributes, then in product, then at the top of the
    /// document, as AWS does for "regionCode", "sku", "productFamily" or "serviceCode".
    /// </summary>
    internal static class StandIn
    {
        private static string Field(JsonElement doc, string field)
        {
            if (doc.ValueKind != JsonValueKind.Object) return null;
            if (doc.TryGetProperty("product", out var product) && product.ValueKind == JsonValueKind.Object)
            {
                if (product.TryGetProperty("attributes", out var attributes) && attributes.ValueKind == JsonValueKind.Object)
                    foreach (var p in attributes.EnumerateObject())
                        if (string.Equals(p.Name, field, StringComparison.OrdinalIgnoreCase)) return p.Value.ToString();
                foreach (var p in product.EnumerateObject())
                    if (string.Equals(p.Name, field, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String) return p.Value.GetString();
            }
            foreach (var p in doc.EnumerateObject())
                if (string.Equals(p.Name, field, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String) return p.Value.GetString();
            return null;
        }

        private static bool Matches(JsonElement doc, Filter f)
        {
            var value = Field(doc, f.Field);
            if (value == null) return f.Type == FilterType.NONE_OF;
            var type = f.Type ?? FilterType.TERM_MATCH;
            var wanted = f.Value ?? "";
            if (type == FilterType.CONTAINS) return value.Contains(wanted, StringComparison.OrdinalIgnoreCase);
            var options = wanted.Split(',').Select(v => v.Trim());
            if (type == FilterType.ANY_OF) return options.Any(o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase));
            if (type == FilterType.NONE_OF) return !options.Any(o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase));
            return string.Equals(value, wanted, StringComparison.OrdinalIgnoreCase);
        }

        public static GetProductsResponse GetProducts(GlobalState g, GetProductsRequest q)
        {
            if (string.IsNullOrEmpty(q.ServiceCode))
                throw StandInErrors.Make<InvalidParameterException>("ServiceCode is required.", "InvalidParameterException");
            if (q.MaxResults is < 1 or > 100)
                throw StandInErrors.Make<InvalidParameterException>("MaxResults must be between 1 and 100.", "InvalidParameterException");
            if (q.FormatVersion != null && q.FormatVersion != "aws_v1")
                throw StandInErrors.Make<InvalidParameterException>($"The format version {q.FormatVersion} is not supported.", "InvalidParameterException");
            var items = g.PriceList.Where(p => string.Equals(p.ServiceCode, q.ServiceCode, StringComparison.OrdinalIgnoreCase) &&
                                               (q.Filters ?? new List<Filter>()).All(f => Matches(p.Document, f)))
                .Select(p => p.Document.GetRawText()).ToList();
            var page = Paging.Page(items, q.NextToken, q.MaxResults, 100, out var next,
                m => StandInErrors.Make<InvalidNextTokenException>(m, "InvalidNextTokenException"));
            return new GetProductsResponse { PriceList = page, NextToken = next, FormatVersion = "aws_v1" };
        }
    }
}
