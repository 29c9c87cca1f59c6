/*
 * Keygen's license and machine endpoints and a separate backend are reached through two HTTP
 * clients to validate keys, activate, list and deactivate machines, renew signed machine proofs
 * and start trials. Each public operation builds a request, sends it, and turns the status code
 * and JSON body into a result record carrying a LicenseFailure. FailureForAsync and FailureForCode
 * share the mapping of error responses. Activation chains a key validation, a machine listing and,
 * only when no listed machine matches the current fingerprint, a machine creation. Transport and
 * parse errors are caught by an exception filter and reported as ServerUnavailable, except in
 * trial start, which lets them propagate.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace Core.Services.Licensing;

/// <summary>
/// REST adapter for Keygen's public license and machine endpoints.
/// </summary>
internal sealed partial class KeygenLicenseTransport : ILicenseTransport, IDisposable
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Used for every Keygen request; disposed together with the backend client in Dispose.
    /// </summary>
    private readonly HttpClient _keygenClient;
    /// <summary>
    /// Used for the trial start and machine deactivation calls.
    /// </summary>
    private readonly HttpClient _backendClient;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// 364 × 24 × 60 × 60 = 31,449,600 seconds, sent as the ttl of each machine check-out.
    /// </summary>
    private const int ProofTimeToLiveSeconds = 364 * 24 * 60 * 60;
    /// <summary>
    /// Supplies both endpoints, backend URIs and the two policy ids a validated license must belong
    /// to.
    /// </summary>
    private readonly LicenseRuntimeConfiguration _configuration;

    /// <summary>
    /// Both clients become owned by this instance, because Dispose disposes them; no argument is
    /// null-checked.
    /// </summary>
    public KeygenLicenseTransport(
        HttpClient keygenClient,
        HttpClient backendClient,
        LicenseRuntimeConfiguration configuration,
        TimeProvider timeProvider = null)
    {
        _keygenClient = keygenClient;
        _backendClient = backendClient;
        _timeProvider = timeProvider;
        _configuration = configuration;
    }

    public bool IsConfigured
    {
        get
        {
            // Both endpoints must be absolute, since they serve as bases for relative request
            // paths and System.Uri rejects a relative base.
            var endpoints = _configuration.Endpoints;
            return endpoints.KeygenEndpoint.IsAbsoluteUri &&
                   endpoints.BackendEndpoint.IsAbsoluteUri;
        }
    }

    /// <summary>
    /// Starts the download launch trial through the backend. The backend owns
    /// Keygen trial-license creation because a client-supplied expiration
    /// changes the license entitlement duration and therefore cannot be trusted.
    /// </summary>
    public async Task<TrialStartResult> StartTrialAsync(
        Guid operationId,
        MachineIdentity machine,
        CancellationToken ct)
    {
        // Only machine identity and an operation id are sent; the trial's length comes from the
        // backend's reply.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            _configuration.BackendUri("trials"))
        {
            Content = JsonContent.Create(
                new TrialStartRequest(
                    operationId,
                    machine.Fingerprint,
                    machine.DisplayName,
                    machine.Platform),
                KeygenLicenseJsonContext.Default.TrialStartRequest),
        };

        using var response = await _backendClient.SendAsync(request, ct).ConfigureAwait(false);
        // The body is parsed as JSON whatever the status, because failure codes arrive in the
        // body; parse and network errors are not caught here.
        using var body = await ReadJsonAsync(response, ct).ConfigureAwait(false);
        return ParseTrialStartResponse(response.StatusCode, body.RootElement);
    }

    /// <summary>
    /// Checks are ordered: consumed trial first, then malformed request, then anything other than a
    /// successful activation is treated as an invalid grant.
    /// </summary>
    private static TrialStartResult ParseTrialStartResponse(
        HttpStatusCode status,
        JsonElement root)
    {
        // The code is read before any status check, so a body without a non-blank code string
        // throws even for an error status.
        var code = RequiredTrialString(root, "code");
        if ((status, code) == (HttpStatusCode.Conflict, "trial_consumed"))
        {
            return new TrialStartResult(null, TrialStartFailure.Consumed);
        }

        // The && applies after the whole pattern: the status must be one of the three and the code
        // must be invalid_request.
        if (status is HttpStatusCode.BadRequest or
                HttpStatusCode.RequestEntityTooLarge or
                HttpStatusCode.UnsupportedMediaType &&
            code == "invalid_request")
        {
            return new TrialStartResult(null, TrialStartFailure.InvalidRequest);
        }

        // Any other pairing, such as a 5xx status or an unknown code, ends here as InvalidGrant.
        if ((status, code) != (HttpStatusCode.OK, "activated"))
        {
            return new TrialStartResult(null, TrialStartFailure.InvalidGrant);
        }

        // Every grant field is required; a missing or blank one throws rather than producing a
        // partial grant.
        var grant = root.GetProperty("grant");
        var activatedAt = RequiredTrialTimestamp(grant, "activatedAt");
        var expiresAt = RequiredTrialTimestamp(grant, "expiresAt");
        // Equal timestamps are rejected too, so a zero-length trial never yields a grant.
        if (expiresAt <= activatedAt)
        {
            return new TrialStartResult(null, TrialStartFailure.InvalidGrant);
        }

        return new TrialStartResult(
            new TrialLicenseGrant(
                RequiredTrialString(grant, "licenseId"),
                RequiredTrialString(grant, "licenseKey"),
                RequiredTrialString(grant, "machineId"),
                RequiredTrialString(grant, "policyId"),
                activatedAt,
                expiresAt,
                RequiredTrialString(grant, "machineProof")),
            TrialStartFailure.None);
    }

    /// <summary>
    /// Returns null if any character is a control character; otherwise truncates to maximumLength
    /// and drops a trailing high surrogate so no half pair remains. Example: "ab" followed by a
    /// surrogate pair, with maximumLength 3, gives length 3, and value[2] is the high surrogate, so
    /// "ab" is returned.
    /// </summary>
    private static string BoundTrialMetadata(string value, int maximumLength)
    {
        if (value.Any(char.IsControl))
        {
            return null;
        }

        var length = Math.Min(value.Length, maximumLength);
        if (length > 0 && char.IsHighSurrogate(value[length - 1]))
        {
            length--;
        }
        return value[..length];
    }

    private static string RequiredTrialString(JsonElement element, string property)
    {
        // GetString throws InvalidOperationException for a non-string value; null or whitespace
        // becomes a JsonException.
        var value = element.GetProperty(property).GetString();
        return string.IsNullOrWhiteSpace(value)
            ? throw new JsonException("Missing trial grant field.")
            : value;
    }

    private static DateTimeOffset RequiredTrialTimestamp(JsonElement element, string property)
    {
        var value = element.GetProperty(property);
        var raw = value.GetString();
        // Only UTC timestamps are accepted: the raw text must end in Z or +00:00, so a value with
        // a +02:00 offset is rejected even though it parses.
        if (raw != null &&
            (raw.EndsWith('Z') || raw.EndsWith("+00:00", StringComparison.Ordinal)) &&
            value.TryGetDateTimeOffset(out var timestamp))
        {
            return timestamp;
        }

        throw new JsonException("Invalid trial grant timestamp.");
    }

    public async Task<LicenseTransportActivation> ActivateAsync(
        string licenseKey,
        MachineIdentity machine,
        CancellationToken ct)
    {
        try
        {
            // A key that is valid or has only hit its seat limit moves on; any other failure ends
            // activation.
            var validation = await ValidateLicenseAsync(licenseKey, ct).ConfigureAwait(false);
            if (validation.Failure is not (LicenseFailure.None or LicenseFailure.ActivationLimitReached))
            {
                return LicenseTransportActivation.Failed(validation.Failure);
            }

            // The listing uses the same key, and the fingerprint comparison in
            // ListMachinesCoreAsync marks this machine.
            var machines = await ListMachinesCoreAsync(
                licenseKey,
                machine.Fingerprint,
                ct).ConfigureAwait(false);
            if (!machines.Succeeded)
            {
                return LicenseTransportActivation.Failed(machines.Failure);
            }

            // An existing activation for this fingerprint is reused, even when the seat limit was
            // reported.
            var current = machines.Machines.FirstOrDefault(static machine => machine.IsCurrent);
            if (current is not null)
            {
                return LicenseTransportActivation.Success(current.Id);
            }

            // The limit only blocks creating a new machine, which is why this check follows the
            // listing.
            if (validation.Failure == LicenseFailure.ActivationLimitReached)
            {
                return LicenseTransportActivation.Failed(validation.Failure);
            }

            // JSON:API body linking the new machine to the license id returned by validation.
            using var request = CreateKeygenRequest(HttpMethod.Post, "v1/machines", licenseKey);
            request.Content = JsonContent.Create(
                new MachineCreateRequest(new MachineCreateData(
                    "machines",
                    new MachineCreateAttributes(
                        machine.Fingerprint,
                        machine.DisplayName,
                        machine.Platform),
                    new MachineCreateRelationships(
                        new MachineCreateLicenseRelationship(
                            new MachineCreateLicenseData("licenses", validation.LicenseId))))),
                KeygenLicenseJsonContext.Default.MachineCreateRequest,
                new MediaTypeHeaderValue("application/vnd.api+json"));

            using var response = await _keygenClient.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return LicenseTransportActivation.Failed(
                    await FailureForAsync(response, ct).ConfigureAwait(false));
            }

            using var body = await ReadJsonAsync(response, ct).ConfigureAwait(false);
            var id = body.RootElement
                .GetProperty("data")
                .GetProperty("id")
                .GetString();
            // A success response without an id is reported as ServerUnavailable rather than as an
            // activation.
            return string.IsNullOrWhiteSpace(id)
                ? LicenseTransportActivation.Failed(LicenseFailure.ServerUnavailable)
                : LicenseTransportActivation.Success(id);
        }
        catch (Exception exception) when (IsTransportFailure(exception, ct))
        {
            // Reached for the exceptions IsTransportFailure accepts; caller cancellation is not
            // among them and propagates.
            Log.Warn(exception, "License activation transport failed");
            return LicenseTransportActivation.Failed(LicenseFailure.ServerUnavailable);
        }
    }

    public async Task<LicenseTransportProof> RenewProofAsync(
        string licenseKey,
        string machineId,
        CancellationToken ct)
    {
        try
        {
            // The id is escaped because it is placed into the URL path.
            var escapedId = Uri.EscapeDataString(machineId);
            // %2B is an encoded plus, so the algorithm value is not read as containing a space.
            using var request = CreateKeygenRequest(
                HttpMethod.Get,
                $"v1/machines/{escapedId}/actions/check-out" +
                $"?ttl={ProofTimeToLiveSeconds}&algorithm=base64%2Becdsa-p256&include=license",
                licenseKey);
            using var response = await _keygenClient.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return LicenseTransportProof.Failed(
                    await FailureForAsync(response, ct).ConfigureAwait(false));
            }

            // The whole trimmed response body is the proof; an empty body counts as
            // ServerUnavailable.
            var proof = (await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
            return string.IsNullOrEmpty(proof)
                ? LicenseTransportProof.Failed(LicenseFailure.ServerUnavailable)
                : LicenseTransportProof.Success(proof);
        }
        catch (Exception exception) when (IsTransportFailure(exception, ct))
        {
            Log.Warn(exception, "License proof renewal transport failed");
            return LicenseTransportProof.Failed(LicenseFailure.ServerUnavailable);
        }
    }

    /// <summary>
    /// Public wrapper that adds transport-failure handling around ListMachinesCoreAsync, which
    /// throws on its own.
    /// </summary>
    public async Task<LicenseMachineListResult> ListMachinesAsync(
        string licenseKey,
        string currentMachineFingerprint,
        CancellationToken ct)
    {
        try
        {
            return await ListMachinesCoreAsync(licenseKey, currentMachineFingerprint, ct)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsTransportFailure(exception, ct))
        {
            Log.Warn(exception, "License machine listing transport failed");
            return new LicenseMachineListResult(
                Array.Empty<LicenseMachine>(),
                LicenseFailure.ServerUnavailable);
        }
    }

    private async Task<LicenseMachineListResult> ListMachinesCoreAsync(
        string licenseKey,
        string currentMachineFingerprint,
        CancellationToken ct)
    {
        // A single page of a hundred machines covers every seat cap the
        // licensing policies allow; further pages add no decision value.
        using var request = CreateKeygenRequest(
            HttpMethod.Get,
            "v1/machines?limit=100",
            licenseKey);
        // Non-success statuses return an empty list with the mapped failure; parse errors
        // propagate to the caller's catch.
        using var response = await _keygenClient.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return new LicenseMachineListResult(
                Array.Empty<LicenseMachine>(),
                await FailureForAsync(response, ct).ConfigureAwait(false));
        }

        using var body = await ReadJsonAsync(response, ct).ConfigureAwait(false);
        var machines = body.RootElement
            .GetProperty("data")
            .EnumerateArray()
            .Select(element =>
            {
                // A missing id string becomes empty instead of null.
                var id = element.GetProperty("id").GetString() ?? string.Empty;
                var attributes = element.GetProperty("attributes");
                var fingerprint = attributes.GetProperty("fingerprint").GetString();
                // A machine without a non-blank name is shown by its id.
                var name = attributes.TryGetProperty("name", out var nameValue) &&
                    nameValue.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(nameValue.GetString())
                        ? nameValue.GetString()
                        : id;
                // created is required; an unparsable value throws FormatException, which callers
                // treat as a transport failure.
                var createdAt = attributes.GetProperty("created").GetDateTimeOffset();
                return new LicenseMachine(
                    id,
                    name,
                    string.Equals(fingerprint, currentMachineFingerprint, StringComparison.Ordinal),
                    createdAt);
            })
            .ToArray();
        return new LicenseMachineListResult(machines, LicenseFailure.None);
    }

    public async Task<LicenseOperationResult> DeactivateMachineAsync(
        string licenseKey,
        string machineId,
        CancellationToken ct)
    {
        try
        {
            // Deactivation goes through the backend, authenticated by the
            // license key that owns the machine.
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                _configuration.BackendUri(
                    $"licenses/machines/{Uri.EscapeDataString(machineId)}/deactivate"))
            {
                Content = JsonContent.Create(
                    new MachineDeactivationRequest(licenseKey),
                    KeygenLicenseJsonContext.Default.MachineDeactivationRequest),
            };
            using var response = await _backendClient.SendAsync(request, ct)
                .ConfigureAwait(false);
            // Any 2xx status counts as success; the response body is not read in that case.
            return response.IsSuccessStatusCode
                ? LicenseOperationResult.Success
                : new LicenseOperationResult(await FailureForAsync(response, ct).ConfigureAwait(false));
        }
        catch (Exception exception) when (IsTransportFailure(exception, ct))
        {
            Log.Warn(exception, "License machine deactivation transport failed");
            return new LicenseOperationResult(LicenseFailure.ServerUnavailable);
        }
    }

    private async Task<(string LicenseId, LicenseFailure Failure)> ValidateLicenseAsync(
        string licenseKey,
        CancellationToken ct)
    {
        // No License authorization header: the key goes in the body's meta instead.
        using var request = CreateKeygenRequest(HttpMethod.Post, "v1/licenses/actions/validate-key", licenseKey, false);
        request.Content = JsonContent.Create(new LicenseValidationRequest(new LicenseValidationMeta(licenseKey)),
            KeygenLicenseJsonContext.Default.LicenseValidationRequest,
            new MediaTypeHeaderValue("application/vnd.api+json"));
        using var response = await _keygenClient.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var failure = await FailureForAsync(response, ct).ConfigureAwait(false);
            return (null, failure);
        }
        using var body = await ReadJsonAsync(response, ct).ConfigureAwait(false);
        var meta = body.RootElement.GetProperty("meta");
        var valid = meta.GetProperty("valid").GetBoolean();
        // code is optional; when absent, FailureForCode sees null and falls back to the status
        // code.
        var code  = meta.TryGetProperty("code", out var co) ? co.GetString() : null;
        // The three machine-related codes still mean the key itself is valid, so they continue to
        // the policy check.
        if (!valid && code is not ("NO_MACHINE" or "NO_MACHINES" or "TOO_MANY_MACHINES"))
        {
            var validationFailure = FailureForCode(code, response.StatusCode);
            // A failing validation that maps to none of the known codes is reported as InvalidKey,
            // not ServerUnavailable.
            return (null, validationFailure == LicenseFailure.ServerUnavailable
                ? LicenseFailure.InvalidKey
                : validationFailure);
        }

        // The license must belong to the configured paid or business policy; a valid key under any
        // other policy, or a malformed relationship, is InvalidKey.
        var data = body.RootElement.GetProperty("data");
        if (!data.TryGetProperty("relationships", out var relationships) ||
            relationships.ValueKind != JsonValueKind.Object ||
            !relationships.TryGetProperty("policy", out var policy) ||
            policy.ValueKind != JsonValueKind.Object ||
            !policy.TryGetProperty("data", out var policyData) ||
            policyData.ValueKind != JsonValueKind.Object ||
            !policyData.TryGetProperty("type", out var policyType) ||
            policyType.ValueKind != JsonValueKind.String ||
            policyType.GetString() != "policies" ||
            !policyData.TryGetProperty("id", out var policyId) ||
            policyId.ValueKind != JsonValueKind.String ||
            policyId.GetString() is not { } receivedPolicyId ||
            (receivedPolicyId != _configuration.PaidPolicyId &&
             receivedPolicyId != _configuration.BusinessPolicyId))
        {
            return (null, LicenseFailure.InvalidKey);
        }

        // The license id returned here is what ActivateAsync links a new machine to.
        var id    = data.GetProperty("id").GetString();
        if (string.IsNullOrWhiteSpace(id))
        {
            return (null, LicenseFailure.ServerUnavailable);
        }
        if (!valid)
        {
            // TOO_MANY_MACHINES means every seat is taken; a missing machine
            // only means this machine has not been activated yet.
            return code == "TOO_MANY_MACHINES"
                ? (id, LicenseFailure.ActivationLimitReached)
                : (id, LicenseFailure.None);
        }
        var attributes = data.GetProperty("attributes");
        // suspended is only checked on a valid result; a suspended license then yields no id.
        if (attributes.TryGetProperty("suspended", out var susp) && susp.GetBoolean())
        {
            return (null, LicenseFailure.Suspended);
        }
        return (id, LicenseFailure.None);
    }

    /// <summary>
    /// The caller owns and disposes the returned request; Accept is always set to the JSON:API
    /// media type.
    /// </summary>
    private HttpRequestMessage CreateKeygenRequest(
        HttpMethod method,
        string requestUri,
        string licenseKey,
        bool includeLicenseAuthorization = true)
    {
        var request = new HttpRequestMessage(method, CombineEndpoint(_configuration.Endpoints.KeygenEndpoint, requestUri));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.api+json"));
        if (includeLicenseAuthorization)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("License", licenseKey);
        }
        return request;
    }

    // Endpoints are base addresses, not relative references: combining them
    // with System.Uri would otherwise make a trailing slash significant.
    private static Uri CombineEndpoint(Uri endpoint, string requestUri)
    {
        // A base already ending in a slash combines directly.
        if (endpoint.AbsolutePath.EndsWith("/", StringComparison.Ordinal))
        {
            return new Uri (endpoint, requestUri);
        }

        var builder = new UriBuilder(endpoint) { Path = endpoint.AbsolutePath + "/" };
        return new Uri(builder.Uri, requestUri);
    }

    /// <summary>
    /// The caller disposes the returned document; the stream is released as soon as parsing
    /// finishes.
    /// </summary>
    private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct)
    {
        await using var content = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        return await JsonDocument.ParseAsync(content, cancellationToken: ct).ConfigureAwait(false);
    }

    private static async Task<LicenseFailure> FailureForAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Timeouts, rate limits and 5xx statuses map to ServerUnavailable without reading the
        // body.
        if (response.StatusCode == HttpStatusCode.RequestTimeout ||
            response.StatusCode == HttpStatusCode.TooManyRequests ||
            (int)response.StatusCode >= 500)
        {
            return LicenseFailure.ServerUnavailable;
        }
        // The raw body is passed as the code, so FailureForCode's substring checks run over the
        // entire error text.
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return FailureForCode(body, response.StatusCode);
    }

    /// <summary>
    /// Case-insensitive substring checks run in a fixed order, and the first match wins; status
    /// codes are only used after all code checks miss. Example: a 409 body containing
    /// TOO_MANY_MACHINES gives ActivationLimitReached, not DeactivationCooldown.
    /// </summary>
    private static LicenseFailure FailureForCode(string code, HttpStatusCode statusCode)
    {
        if (code?.Contains("trial_deactivation_forbidden", StringComparison.OrdinalIgnoreCase) == true ||
            code?.Contains("deactivation_not_permitted", StringComparison.OrdinalIgnoreCase) == true)
        {
            return LicenseFailure.InvalidKey;
        }

        if (code?.Contains("SUSPEND", StringComparison.OrdinalIgnoreCase) == true ||
            code?.Contains("BANNED",  StringComparison.OrdinalIgnoreCase) == true)
        {
            return LicenseFailure.Suspended;
        }

        if (code?.Contains("LIMIT", StringComparison.OrdinalIgnoreCase) == true ||
            code?.Contains("TOO_MANY_MACHINES", StringComparison.OrdinalIgnoreCase) == true)
        {
            return LicenseFailure.ActivationLimitReached;
        }

        // Any 409 that no earlier check matched is treated as a cooldown.
        if (code?.Contains("COOLDOWN", StringComparison.OrdinalIgnoreCase) == true ||
            statusCode == HttpStatusCode.Conflict)
        {
            return LicenseFailure.DeactivationCooldown;
        }

        if (statusCode is HttpStatusCode.Unauthorized or
            HttpStatusCode.Forbidden or HttpStatusCode.NotFound or
            HttpStatusCode.UnprocessableEntity)
        {
            return LicenseFailure.InvalidKey;
        }

        // Null codes and unmatched statuses fall through to ServerUnavailable.
        return LicenseFailure.ServerUnavailable;
    }

    private static bool IsTransportFailure(Exception exception, CancellationToken ct)
    {
        // A TaskCanceledException counts as a transport failure only when the caller's token was
        // not cancelled, as with an HttpClient timeout; a real cancellation propagates.
        return exception is HttpRequestException or JsonException or FormatException or InvalidOperationException ||
               exception is TaskCanceledException && !ct.IsCancellationRequested;
    }

    /// <summary>
    /// Disposes both clients given to the constructor.
    /// </summary>
    public void Dispose()
    {
        _keygenClient.Dispose();
        _backendClient.Dispose();
    }

    /// <summary>
    /// Body of the key validation call: the key is sent under meta.
    /// </summary>
    private sealed record LicenseValidationRequest(LicenseValidationMeta Meta);
    private sealed record LicenseValidationMeta(string Key);
    private sealed record MachineCreateRequest(MachineCreateData Data);
    /// <summary>
    /// JSON:API resource shape for machine creation: type, attributes and a license relationship.
    /// </summary>
    private sealed record MachineCreateData(
        string Type,
        MachineCreateAttributes Attributes,
        MachineCreateRelationships Relationships);
    private sealed record MachineCreateAttributes(
        string Fingerprint,
        string Name,
        string Platform);
    private sealed record MachineCreateRelationships(MachineCreateLicenseRelationship License);
    private sealed record MachineCreateLicenseRelationship(MachineCreateLicenseData Data);
    private sealed record MachineCreateLicenseData(string Type, string Id);
    /// <summary>
    /// Serialized as licenseKey; the backend uses it to authorize the deactivation.
    /// </summary>
    private sealed record MachineDeactivationRequest(string LicenseKey);
    // The backend owns the trial's duration and Keygen's policy. The client may
    // identify its machine, but a client-authored expiration would be a
    // self-granted license term.
    private sealed record TrialStartRequest(
        Guid OperationId,
        string Fingerprint,
        string Name,
        string Platform);

    // Request bodies keep camelCase wire names independently of any
    // reflection-based serializer supplied by the host.
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(LicenseValidationRequest))]
    [JsonSerializable(typeof(MachineCreateRequest))]
    [JsonSerializable(typeof(MachineDeactivationRequest))]
    [JsonSerializable(typeof(TrialStartRequest))]
    private sealed partial class KeygenLicenseJsonContext : JsonSerializerContext;
}
