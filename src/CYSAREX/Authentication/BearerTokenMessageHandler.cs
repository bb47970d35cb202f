/*
 * Before passing each request on to the inner handler, asks the token provider for a token and
 * sets it as the request's bearer Authorization header.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace CYSAREX.Authentication
{
    /// <summary>
    /// Adds the access token from the given provider to every request as a bearer token.
    /// </summary>
    public class BearerTokenMessageHandler : DelegatingHandler
    {
        private readonly IBearerTokenProvider _tokenProvider;

        public BearerTokenMessageHandler(IBearerTokenProvider tokenProvider)
        {
            _tokenProvider = tokenProvider;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // A token is requested for every send and never kept here, so the provider decides
            // whether tokens are reused.
            var token = await _tokenProvider.GetTokenAsync(cancellationToken);
            // Replaces any Authorization header the caller already set.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
