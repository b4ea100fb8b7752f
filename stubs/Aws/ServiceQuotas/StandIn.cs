// AWS stand-in for Service Quotas: the applied quotas a region holds per service, listed with paging.
using Amazon.ServiceQuotas.Model;

namespace AwsStandIn
{
    public partial class RegionState
    {
        public List<ServiceQuota> ServiceQuotas { get; set; } = new();
    }
}

namespace Amazon.ServiceQuotas
{
    using AwsStandIn;

    public partial interface IAmazonServiceQuotas
    {
        IServiceQuotasPaginatorFactory Paginators { get; }

        Task<ListServiceQuotasResponse> ListServiceQuotasAsync(ListServiceQuotasRequest request, CancellationToken cancellationToken = default);
    }

    public partial class AmazonServiceQuotasClient
    {
        private IServiceQuotasPaginatorFactory _paginators;

        public IServiceQuotasPaginatorFactory Paginators => _paginators ??= new ServiceQuotasPaginatorFactory(this);

        public Task<ListServiceQuotasResponse> ListServiceQuotasAsync(ListServiceQuotasRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.ListServiceQuotas(this, r, request), cancellationToken);
    }

    /// <summary>ListServiceQuotas: the quotas of ServiceCode (required), optionally one QuotaCode, 100 a page by default.</summary>
    internal static class StandIn
    {
        public static ListServiceQuotasResponse ListServiceQuotas(AmazonServiceQuotasClient c, RegionState r, ListServiceQuotasRequest q)
        {
            if (string.IsNullOrEmpty(q.ServiceCode))
                throw StandInErrors.Make<IllegalArgumentException>("ServiceCode is required.", "IllegalArgumentException");
            if (q.MaxResults is < 1 or > 100)
                throw StandInErrors.Make<IllegalArgumentException>("MaxResults must be between 1 and 100.", "IllegalArgumentException");
            var items = r.ServiceQuotas.Where(x => string.Equals(x.ServiceCode, q.ServiceCode, StringComparison.OrdinalIgnoreCase))
                .Where(x => string.IsNullOrEmpty(q.QuotaCode) || x.QuotaCode == q.QuotaCode).ToList();
            if (items.Count == 0 && !StandInState.State.Accounts.Values.SelectMany(a => a.Regions.Values).SelectMany(x => x.ServiceQuotas)
                    .Any(x => string.Equals(x.ServiceCode, q.ServiceCode, StringComparison.OrdinalIgnoreCase)))
                throw StandInErrors.Make<NoSuchResourceException>($"The request failed because the specified service does not exist: {q.ServiceCode}", "NoSuchResourceException");
            var page = Paging.Page(items, q.NextToken, q.MaxResults, 100, out var next,
                m => StandInErrors.Make<InvalidPaginationTokenException>(m, "InvalidPaginationTokenException"));
            var copies = StandInState.CloneAll(page);
            foreach (var quota in copies)
                quota.QuotaArn ??= c.Arn("servicequotas", $"{quota.ServiceCode}/{quota.QuotaCode}");
            return new ListServiceQuotasResponse { Quotas = copies, NextToken = next };
        }
    }
}
