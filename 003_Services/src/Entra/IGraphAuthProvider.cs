/*
 * Declares a provider that hands out a Microsoft Graph client asynchronously.
 */
using Microsoft.Graph;

namespace Services.Entra;

public interface IGraphAuthProvider {
    Task<GraphServiceClient> GetClientAsync();
}
