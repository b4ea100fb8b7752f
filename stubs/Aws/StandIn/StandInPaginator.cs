// AWS stand-in: the paginator the replacement clients hand out: it calls the client page by page while the response carries a next token.
using System.Runtime.CompilerServices;
using Amazon.Runtime;

namespace AwsStandIn
{
    public class StandInPaginator<TResponse> : IPaginator<TResponse>
    {
        private readonly string _firstToken;
        private readonly Func<string, CancellationToken, Task<TResponse>> _fetch;
        private readonly Func<TResponse, string> _nextToken;
        private int _used;

        public StandInPaginator(string firstToken, Func<string, CancellationToken, Task<TResponse>> fetch, Func<TResponse, string> nextToken)
        {
            _firstToken = firstToken;
            _fetch = fetch;
            _nextToken = nextToken;
            Responses = new PaginatedResponse<TResponse>(this);
        }

        public IPaginatedEnumerable<TResponse> Responses { get; }

        public async IAsyncEnumerable<TResponse> PaginateAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // As in the SDK, one paginator walks its pages once.
            if (Interlocked.Exchange(ref _used, 1) != 0)
                throw new InvalidOperationException("Paginator has already been consumed and cannot be reused. Please create a new instance.");
            var token = _firstToken;
            do
            {
                var response = await _fetch(token, cancellationToken).ConfigureAwait(false);
                yield return response;
                token = _nextToken(response);
            } while (!string.IsNullOrEmpty(token));
        }
    }
}
