/*
 * Defines an interface for asynchronously getting a bearer token string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CYSAREX.Authentication
{
    public interface IBearerTokenProvider
    {
        /// <summary>
        /// Callers may omit the token, which passes CancellationToken.None.
        /// </summary>
        Task<string> GetTokenAsync(CancellationToken cancellationToken = default);
    }
}
