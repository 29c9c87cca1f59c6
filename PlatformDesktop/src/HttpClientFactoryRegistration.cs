/*
 * Registers the default HttpClient factory, named clients for image updates and licensing, then
 * the AI-compatible and recognition-model clients; a null argument throws ArgumentNullException.
 */
using Core.Services.AI;
using Core.Services.Recognition.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Desktop;

internal static class HttpClientFactoryRegistration
{
    public static void Register(
        IServiceCollection services,
        LoopbackEndpointPolicy loopbackPolicy)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(loopbackPolicy);
        services.AddHttpClient();
        services.AddHttpClient("app-image-updates");
        services.AddHttpClient("License.Keygen");
        services.AddHttpClient("License.Backend");
        services.AddOpenAiCompatibleHttpClients(loopbackPolicy);
        services.AddRecognitionModelHttpClient();
    }
}
