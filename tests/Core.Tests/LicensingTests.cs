/*
 * Tests the licensing layer in process: the table of which tier unlocks which feature, the
 * validator for signed machine files, the licence store on disk, how the HTTP transport turns
 * server answers into failures, and the service that joins them. Machine files are built here from
 * JSON, signed with throwaway P-256 keys and wrapped in the armoured envelope, so each test picks
 * the signer, fingerprint, policy and expiry. No request leaves the process: the nested Handler
 * answers every request from a delegate and counts them. Each test instance gets its own temp
 * folder for the store file, and Dispose deletes it.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Core.Platform;
using Core.Services.Licensing;
using Xunit;

namespace Core.Tests;

/// <summary>
/// The rules the licence gates rest on. The keys made here are throwaway test keys held in memory:
/// they sign test machine files for a validator built in the test, never for the program.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// The validator tests build proofs for this value and check them against it, so a proof built
    /// for any other string is a moved proof.
    /// </summary>
    private const string Fingerprint = "FINGERPRINT-OF-THIS-MACHINE";
    /// <summary>
    /// xUnit makes a new instance for each test, so every test has its own folder and store files
    /// never collide.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("licensing-tests").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Theory]
    [InlineData(LicenseTier.Free, GatedFeature.CleanOutput, false)]
    [InlineData(LicenseTier.Free, GatedFeature.StructuredExport, false)]
    [InlineData(LicenseTier.Personal, GatedFeature.CleanOutput, true)]
    [InlineData(LicenseTier.Personal, GatedFeature.StructuredExport, true)]
    [InlineData(LicenseTier.Personal, GatedFeature.HotFolders, false)]
    [InlineData(LicenseTier.Personal, GatedFeature.Cli, false)]
    [InlineData(LicenseTier.Business, GatedFeature.HotFolders, true)]
    [InlineData(LicenseTier.Business, GatedFeature.Cli, true)]
    public void EachTierUnlocksOnlyItsFeatures(LicenseTier tier, GatedFeature feature, bool allowed)
    {
        // The state is set directly as Valid, so the result depends only on the tier table, not on
        // any proof or network.
        using var service = new LicenseService(new LicenseState(tier, LicenseProofState.Valid));

        Assert.Equal(allowed, service.CanUse(feature));
    }

    [Fact]
    public async Task WithoutTheProductionKeyTheProgramRunsFreeAndRefusesEveryKey()
    {
        // Any request throws. Requests is counted before the throw, so a request that the service
        // caught and turned into a failure still fails the final assertion.
        var handler = new Handler(_ => throw new InvalidOperationException("No request may leave the Free-only service."));

        // The test build has no production key, so verification fails here and the service created
        // next must fall back to Free.
        Assert.Throws<InvalidDataException>(LicenseService.VerifyProductionConfiguration);
        using LicenseService service = await LicenseService.CreateConfiguredAsync(new Machine(), new Factory(handler));
        // State is read only after the first state is published, so the assertions see the settled
        // start-up state.
        await service.FirstStatePublished;
        LicenseOperationResult activation = await service.ActivateAsync("ANY-KEY-AT-ALL");

        Assert.Equal(LicenseState.Free, service.State);
        Assert.False(service.CanUse(GatedFeature.CleanOutput));
        Assert.Equal(LicenseFailure.NotConfigured, activation.Failure);
        Assert.Equal(LicenseFailure.NotConfigured, (await service.ListMachinesAsync()).Failure);
        // Zero shows that start-up, activation and listing machines all stayed off the network.
        Assert.Equal(0, handler.Requests);
    }

    [Fact]
    public void ValidatorRefusesForeignTamperedAndMovedProofs()
    {
        using ECDsa trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using ECDsa foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The validator trusts only the public half of the trusted key, exported as PEM.
        var validator = new KeygenMachineProofValidator(trusted.ExportSubjectPublicKeyInfoPem());
        DateTimeOffset now = DateTimeOffset.UtcNow;

        // Each of these four proofs is wrong in exactly one way: it is signed by the foreign key,
        // bound to another fingerprint, signed and then changed, or names a policy the validator
        // maps to no tier.
        string foreignProof = MachineFile(foreign, Fingerprint, "PAID_POLICY_ID", now);
        string movedProof = MachineFile(trusted, "ANOTHER-MACHINE", "PAID_POLICY_ID", now);
        string tampered = Tamper(MachineFile(trusted, Fingerprint, "PAID_POLICY_ID", now));
        string unknownPolicy = MachineFile(trusted, Fingerprint, "SOME_OTHER_POLICY", now);

        Assert.Equal(MachineProofStatus.Invalid, validator.Validate(foreignProof, Fingerprint, now).Status);
        // Only the fingerprint mismatch gets its own status. Every other fault here, including
        // text that isn't a machine file at all, comes back Invalid.
        Assert.Equal(MachineProofStatus.WrongMachine, validator.Validate(movedProof, Fingerprint, now).Status);
        // Tamper swaps in the business policy but keeps the old signature, so the result must be
        // Invalid and not a Business proof.
        Assert.Equal(MachineProofStatus.Invalid, validator.Validate(tampered, Fingerprint, now).Status);
        Assert.Equal(MachineProofStatus.Invalid, validator.Validate(unknownPolicy, Fingerprint, now).Status);
        Assert.Equal(MachineProofStatus.Invalid, validator.Validate("not a machine file", Fingerprint, now).Status);
    }

    [Fact]
    public void ValidatorGivesBusinessToTheBusinessPolicyAndPersonalToTrialAndPaid()
    {
        using ECDsa trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var validator = new KeygenMachineProofValidator(trusted.ExportSubjectPublicKeyInfoPem());
        DateTimeOffset now = DateTimeOffset.UtcNow;

        // All three use the same signer and fingerprint. Only the policy id and the trial end
        // differ.
        MachineProofValidation business = validator.Validate(MachineFile(trusted, Fingerprint, "BUSINESS_POLICY_ID", now), Fingerprint, now);
        MachineProofValidation paid = validator.Validate(MachineFile(trusted, Fingerprint, "PAID_POLICY_ID", now), Fingerprint, now);
        MachineProofValidation trial = validator.Validate(
            MachineFile(trusted, Fingerprint, "TRIAL_POLICY_ID", now, trialEnds: now.AddDays(14)), Fingerprint, now);

        Assert.Equal((MachineProofStatus.Valid, LicenseTier.Business), (business.Status, business.Tier));
        Assert.Equal((MachineProofStatus.Valid, LicenseTier.Personal), (paid.Status, paid.Tier));
        Assert.Equal((MachineProofStatus.Valid, LicenseTier.Personal), (trial.Status, trial.Tier));
        // Of the three proofs, only the trial one carries a licence expiry, and it surfaces as
        // TrialExpiresAt.
        Assert.NotNull(trial.TrialExpiresAt);
    }

    [Fact]
    public async Task LocalStoreKeepsTheLicenceAndTheTrialOperationAcrossInstances()
    {
        string path = Path.Combine(_folder, "license.json");
        var operation = Guid.NewGuid();
        var license = new LocalLicense("KEY-1", "machine-1", "PROOF");

        // Each write uses a separate instance, so nothing can be carried over in memory. Saving
        // the trial operation must keep the licence already in the file.
        await new LocalLicenseStore(path, null).SaveAsync(license, default);
        await new LocalLicenseStore(path, null).SaveTrialOperationAsync(operation, default);
        var reopened = new LocalLicenseStore(path, null);
        LocalLicense loaded = await reopened.LoadAsync(default);
        // Clearing removes the licence, but the assertions below show that the trial operation
        // survives it.
        await reopened.ClearAsync(default);

        Assert.Equal(license, loaded);
        Assert.Equal(LocalLicenseStore.None, await new LocalLicenseStore(path, null).LoadAsync(default));
        Assert.Equal(operation, await new LocalLicenseStore(path, null).LoadTrialOperationAsync(default));
        // A corrupt file loads as None instead of throwing.
        await File.WriteAllTextAsync(path, "{ not json");
        Assert.Equal(LocalLicenseStore.None, await new LocalLicenseStore(path, null).LoadAsync(default));
    }

    /// <summary>
    /// For the 4xx rows, the error code in the body picks the failure. 429 with an empty body, and
    /// 502 even with a NOT_FOUND code, both give ServerUnavailable, so the body code doesn't decide
    /// the result for those statuses.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, """{"errors":[{"code":"NOT_FOUND"}]}""", LicenseFailure.InvalidKey)]
    [InlineData(HttpStatusCode.Forbidden, """{"errors":[{"code":"LICENSE_SUSPENDED"}]}""", LicenseFailure.Suspended)]
    [InlineData(HttpStatusCode.UnprocessableEntity, """{"errors":[{"code":"MACHINE_LIMIT_EXCEEDED"}]}""", LicenseFailure.ActivationLimitReached)]
    [InlineData(HttpStatusCode.TooManyRequests, "", LicenseFailure.ServerUnavailable)]
    [InlineData(HttpStatusCode.BadGateway, """{"errors":[{"code":"NOT_FOUND"}]}""", LicenseFailure.ServerUnavailable)]
    public async Task TransportMapsARefusingServersAnswers(HttpStatusCode status, string body, LicenseFailure expected)
    {
        var handler = new Handler(_ => new HttpResponseMessage(status) { Content = new StringContent(body) });
        // Both clients share one handler, so whichever client the transport uses gets the canned
        // answer.
        using var transport = new KeygenLicenseTransport(new HttpClient(handler), new HttpClient(handler), Configuration());

        LicenseTransportActivation activation = await transport.ActivateAsync(
            "KEY", new MachineIdentity(Fingerprint, "Test PC", "linux"), default);

        Assert.Equal(expected, activation.Failure);
        // None of these failures yields a machine id.
        Assert.Null(activation.MachineId);
    }

    [Fact]
    public async Task TransportTurnsALostConnectionAndACooldownIntoFailures()
    {
        // A thrown HttpRequestException must come back as a ServerUnavailable result and not
        // escape.
        var offline = new Handler(_ => throw new HttpRequestException("unreachable"));
        // A 409 whose body is an empty JSON object is read as the deactivation cooldown.
        var cooling = new Handler(_ => new HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent("{}") });
        using var offlineTransport = new KeygenLicenseTransport(new HttpClient(offline), new HttpClient(offline), Configuration());
        using var coolingTransport = new KeygenLicenseTransport(new HttpClient(cooling), new HttpClient(cooling), Configuration());

        LicenseTransportProof proof = await offlineTransport.RenewProofAsync("KEY", "machine-1", default);
        LicenseOperationResult deactivation = await coolingTransport.DeactivateMachineAsync("KEY", "machine-1", default);

        Assert.Equal(LicenseFailure.ServerUnavailable, proof.Failure);
        Assert.Equal(LicenseFailure.DeactivationCooldown, deactivation.Failure);
    }

    [Fact]
    public async Task ConfiguredServiceRefusesARejectedKeyAndATrialWithAForeignProof()
    {
        using ECDsa trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using ECDsa foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The fingerprint comes from the same provider and Machine the service uses, so the
        // foreign trial proof fails on its signature and not on the machine.
        string fingerprint = (await new MachineFingerprintProvider(new Machine()).GetAsync(default)).Fingerprint;
        // Only the trials path gets a grant. Every other path answers 404 NOT_FOUND, which the
        // transport maps to InvalidKey.
        var handler = new Handler(request => request.RequestUri!.AbsolutePath.EndsWith("/trials", StringComparison.Ordinal)
            ? Json(HttpStatusCode.OK, TrialGrant(MachineFile(foreign, fingerprint, "TRIAL_POLICY_ID", DateTimeOffset.UtcNow,
                trialEnds: DateTimeOffset.UtcNow.AddDays(14))))
            : Json(HttpStatusCode.NotFound, """{"errors":[{"code":"NOT_FOUND"}]}"""));
        string path = Path.Combine(_folder, "license.json");

        using LicenseService service = Service(handler, trusted, path);
        await service.FirstStatePublished;
        LicenseOperationResult activation = await service.ActivateAsync("SOME-KEY");

        // The start-up trial was refused and the rejected key was not kept: the state stays Free
        // and the store file holds no licence.
        Assert.Equal(LicenseState.Free, service.State);
        Assert.Equal(LicenseFailure.InvalidKey, activation.Failure);
        Assert.Equal(LocalLicenseStore.None, await new LocalLicenseStore(path, null).LoadAsync(default));
    }

    [Fact]
    public async Task ConfiguredServiceRunsATrustedTrialAsPersonalWithoutBusinessFeatures()
    {
        using ECDsa trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        DateTimeOffset trialEnds = DateTimeOffset.UtcNow.AddDays(14);
        string fingerprint = (await new MachineFingerprintProvider(new Machine()).GetAsync(default)).Fingerprint;
        // Every request gets the same trusted trial grant, whatever the service asks for at
        // start-up.
        var handler = new Handler(_ => Json(HttpStatusCode.OK,
            TrialGrant(MachineFile(trusted, fingerprint, "TRIAL_POLICY_ID", DateTimeOffset.UtcNow, trialEnds))));
        string path = Path.Combine(_folder, "license.json");

        using LicenseService service = Service(handler, trusted, path);
        await service.FirstStatePublished;

        // The trial policy gives Personal, so HotFolders stays locked because it needs Business.
        Assert.Equal(LicenseTier.Personal, service.State.Tier);
        Assert.True(service.State.IsTrial);
        Assert.Equal("lic-1", service.State.TrialLicenseId);
        Assert.True(service.CanUse(GatedFeature.CleanOutput));
        Assert.False(service.CanUse(GatedFeature.HotFolders));
        // The key stored is the one from the grant.
        Assert.Equal("lic-key", (await new LocalLicenseStore(path, null).LoadAsync(default)).LicenseKey);
    }

    /// <summary>
    /// Wires the real transport, store, fingerprint provider and validator around the given handler
    /// and trusted key. The other arguments are passed as null or as a delegate that returns null.
    /// </summary>
    private static LicenseService Service(Handler handler, ECDsa trusted, string path) => new(
        new KeygenLicenseTransport(new HttpClient(handler), new HttpClient(handler), Configuration()),
        new LocalLicenseStore(path, null),
        new MachineFingerprintProvider(new Machine()),
        new KeygenMachineProofValidator(trusted.ExportSubjectPublicKeyInfoPem()),
        null,
        () => null,
        null);

    /// <summary>
    /// The hosts are never resolved, because a Handler answers every request inside the process.
    /// </summary>
    private static LicenseRuntimeConfiguration Configuration() => new(
        new LicenseRuntimeEndpoints(new Uri("https://checkout.test/"), new Uri("https://keygen.test/"), new Uri("https://backend.test/")),
        string.Empty)
    {
        BackendContract = LicenseBackendContract.AppScoped
    };

    private static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The reply to a trial request: code "activated" plus ids, times and the signed proof. Its
    /// licence and machine ids match the ones inside MachineFile's payload.
    /// </summary>
    private static string TrialGrant(string proof) => new JsonObject
    {
        ["code"] = "activated",
        ["grant"] = new JsonObject
        {
            ["licenseId"] = "lic-1",
            ["licenseKey"] = "lic-key",
            ["machineId"] = "machine-1",
            ["policyId"] = "TRIAL_POLICY_ID",
            ["activatedAt"] = Stamp(DateTimeOffset.UtcNow),
            ["expiresAt"] = Stamp(DateTimeOffset.UtcNow.AddDays(14)),
            ["machineProof"] = proof
        }
    }.ToJsonString();

    /// <summary>A machine file as the licence server signs it, for a machine, a policy and a time.</summary>
    private static string MachineFile(ECDsa signer, string fingerprint, string policyId, DateTimeOffset now, DateTimeOffset? trialEnds = null)
    {
        // The machine resource carries the fingerprint and links to licence lic-1. The included
        // licence links to the policy and has an expiry only for trials. Meta is issued a minute
        // before now and expires thirty days after it, so the file is current at now.
        var payload = new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["type"] = "machines",
                ["id"] = "machine-1",
                ["attributes"] = new JsonObject { ["fingerprint"] = fingerprint },
                ["relationships"] = new JsonObject
                {
                    ["license"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "licenses", ["id"] = "lic-1" } }
                }
            },
            ["included"] = new JsonArray(new JsonObject
            {
                ["type"] = "licenses",
                ["id"] = "lic-1",
                ["attributes"] = new JsonObject
                {
                    ["expiry"] = trialEnds is { } end ? Stamp(end) : null,
                    ["created"] = Stamp(now.AddDays(-1))
                },
                ["relationships"] = new JsonObject
                {
                    ["policy"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "policies", ["id"] = policyId } }
                }
            }),
            ["meta"] = new JsonObject { ["issued"] = Stamp(now.AddMinutes(-1)), ["expiry"] = Stamp(now.AddDays(30)) }
        };
        string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        // The signature covers the text "machine/" followed by the base64 payload, hashed with
        // SHA-256 and DER-encoded, so changing any payload byte breaks it.
        byte[] signature = signer.SignData(Encoding.UTF8.GetBytes("machine/" + encoded), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        return Envelope(encoded, Convert.ToBase64String(signature));
    }

    private static string Envelope(string encodedPayload, string signature)
    {
        // The envelope holds the payload, the signature and the algorithm name, and is then
        // base64-encoded again as a whole.
        string envelope = new JsonObject { ["enc"] = encodedPayload, ["sig"] = signature, ["alg"] = "base64+ecdsa-p256" }.ToJsonString();
        // The body is cut into 64-character lines: for example, a 150-character body gives lines
        // of 64, 64 and 22 between the BEGIN and END markers, followed by a final newline.
        return "-----BEGIN MACHINE FILE-----\n"
               + string.Join('\n', Convert.ToBase64String(Encoding.UTF8.GetBytes(envelope)).Chunk(64).Select(line => new string(line)))
               + "\n-----END MACHINE FILE-----\n";
    }

    /// <summary>Keeps the signature and swaps the paid policy for the business one in the payload.</summary>
    private static string Tamper(string machineFile)
    {
        // Undoes Envelope: it drops the marker lines and the empty piece after the last newline,
        // then joins the rest back into one base64 string.
        string body = string.Concat(machineFile.Split('\n').Where(line => line.Length > 0 && !line.StartsWith("-----", StringComparison.Ordinal)));
        JsonNode envelope = JsonNode.Parse(Convert.FromBase64String(body))!;
        string payload = Encoding.UTF8.GetString(Convert.FromBase64String((string)envelope["enc"]!));
        // Only the policy id changes. The payload is re-encoded the same way Envelope expects it.
        string changed = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("PAID_POLICY_ID", "BUSINESS_POLICY_ID")));
        // The kept signature was made over the old payload, so it no longer matches the new one.
        return Envelope(changed, (string)envelope["sig"]!);
    }

    /// <summary>
    /// Converts to UTC first, then writes whole seconds with a literal Z, dropping any fraction of
    /// a second.
    /// </summary>
    private static string Stamp(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The count goes up before the answer runs, so an answer that throws is still counted.
            Requests++;
            // If the answer throws, the exception leaves SendAsync directly and reaches whoever
            // sent the request.
            return Task.FromResult(answer(request));
        }
    }

    private sealed class Factory(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// Because disposeHandler is false, disposing a client leaves the shared handler and its
        /// count usable for the assertions.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }

    /// <summary>The machine the tests run on, as the platform reports it.</summary>
    private sealed class Machine : IPlatformMachineIdentitySource
    {
        /// <summary>
        /// The id, name and OS are fixed, so the fingerprint provider sees the same machine on
        /// every call in a run.
        /// </summary>
        public Task<PlatformMachineIdentity> ReadAsync(CancellationToken ct) =>
            Task.FromResult(new PlatformMachineIdentity("stable-machine-id", "Test PC", "linux"));

        public Task<string> ReadLegacyIdAsync(CancellationToken ct) => Task.FromResult(string.Empty);
    }
}
