/*
 * Registers three named HttpClient configurations for OpenAI-compatible traffic. The local client
 * gets a handler bound to the loopback policy's resolver, so destinations are checked again at
 * connect time. The cloud and capability-metadata clients share the plain cloud handler factory.
 * All three turn off HttpClient's overall timeout, leaving only the handlers' ten-second connect
 * limit and whatever cancellation callers pass.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Services.AI;

/// <summary>
/// Production HttpClient wiring for OpenAI-compatible providers.
/// Registers separate named clients for loopback (loopback-only
/// connect-time validation) and cloud (built-in SocketsHttpHandler
/// protections) endpoints, plus capability-metadata fetches.
/// </summary>
public static class OpenAiCompatibleHttpClientRegistration
{
    public static IServiceCollection AddOpenAiCompatibleHttpClients(
        this IServiceCollection services,
        LoopbackEndpointPolicy loopbackPolicy)
    {
        // Throwing here prevents the local handler factory from capturing a null policy and
        // failing later, at handler creation.
        ArgumentNullException.ThrowIfNull(loopbackPolicy);

        services.AddHttpClient("openai-compatible-local", client =>
        {
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        }).ConfigurePrimaryHttpMessageHandler(() =>
            OpenAiCompatibleHttpHandlers.CreateLoopback(loopbackPolicy.Resolver));

        services.AddHttpClient("openai-compatible-cloud", client =>
        {
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        }).ConfigurePrimaryHttpMessageHandler(
            OpenAiCompatibleHttpHandlers.CreateCloud);

        services.AddHttpClient("models-dev-capabilities", client =>
        {
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        }).ConfigurePrimaryHttpMessageHandler(
            OpenAiCompatibleHttpHandlers.CreateCloud);

        return services;
    }
}
