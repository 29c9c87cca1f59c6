/*
 * Holds the licensing endpoints and public key PEM and derives request URIs from them according to
 * the backend contract. WithDeploymentContract maps a deployment setting to a contract and returns
 * a modified copy. CheckoutEndpoint and BackendUri then read that contract: app-scoped routes
 * requests through an app-specific path on the backend, while legacy uses the paths and the
 * checkout endpoint as given. Policy ids and the sandbox flag default to the production constants
 * and can be overridden through init accessors. System.IO supplies InvalidDataException.
 */
using System.IO;

namespace Core.Services.Licensing;

internal sealed record LicenseRuntimeEndpoints(
    Uri CheckoutEndpoint,
    Uri KeygenEndpoint,
    Uri BackendEndpoint)
    {
        private readonly Uri _checkoutEndpoint = CheckoutEndpoint;
        private readonly Uri _keygenEndpoint = KeygenEndpoint;
        private readonly Uri _backendEndpoint = BackendEndpoint;
        public Uri CheckoutEndpoint { get => _checkoutEndpoint; init => _checkoutEndpoint = value; }
        public Uri KeygenEndpoint { get => _keygenEndpoint; init => _keygenEndpoint = value; }
        public Uri BackendEndpoint { get => _backendEndpoint; init => _backendEndpoint = value; }
    }

internal sealed record LicenseRuntimeConfiguration(
    LicenseRuntimeEndpoints Endpoints,
    string PublicKeyPem)
    {
    private readonly LicenseRuntimeEndpoints _endpoints = Endpoints;
    private readonly string _publicKeyPem = PublicKeyPem;
    internal const string ProductionPaidPolicyId =
        "PAID_POLICY_ID";
        internal const string ProductionTrialPolicyId =
            "TRIAL_POLICY_ID";
        internal const string ProductionBusinessPolicyId =
            "BUSINESS_POLICY_ID";
        /// <summary>
        /// Left at the enum default unless set by an initializer or by WithDeploymentContract, and
        /// both derived URIs branch on it.
        /// </summary>
        private readonly LicenseBackendContract _backendContract;
        private readonly string _paidPolicyId = ProductionPaidPolicyId;
        private readonly string _trialPolicyId = ProductionTrialPolicyId;
        private readonly string _businessPolicyId = ProductionBusinessPolicyId;
        private readonly bool _isSandbox = false;
        public LicenseRuntimeEndpoints Endpoints { get => _endpoints; init => _endpoints = value; }
        public string PublicKeyPem { get => _publicKeyPem; init => _publicKeyPem = value; }
        internal LicenseBackendContract BackendContract { get => _backendContract; init => _backendContract = value; }
        internal string PaidPolicyId { get => _paidPolicyId; init => _paidPolicyId = value; }
        internal string TrialPolicyId { get => _trialPolicyId; init => _trialPolicyId = value; }
        internal string BusinessPolicyId { get => _businessPolicyId; init => _businessPolicyId = value; }
        internal bool IsSandbox { get => _isSandbox; init => _isSandbox = value; }

        /// <summary>
        /// Under the app-scoped contract, only the query of the configured checkout endpoint is
        /// kept. For a backend base B and a checkout query "?a=1", the result is
        /// B/apps/inklight/checkout?a=1.
        /// </summary>
        internal Uri CheckoutEndpoint =>
            BackendContract == LicenseBackendContract.AppScoped
                ? BackendUri("checkout" + Endpoints.CheckoutEndpoint.Query)
                : Endpoints.CheckoutEndpoint;

        internal Uri KeygenEndpoint => Endpoints.KeygenEndpoint;
        internal Uri BackendEndpoint => Endpoints.BackendEndpoint;

        internal Uri BackendUri(string path)
        {
            // Trimming and then re-adding the slash leaves exactly one trailing "/", so resolution
            // appends the path instead of replacing the last segment. Without it, a base ending
            // "/v1" combined with "checkout" would lose "v1". A path starting with "/" would still
            // resolve from the host root.
            var baseUri = new Uri(BackendEndpoint.AbsoluteUri.TrimEnd('/') + "/");
            return new Uri(
                baseUri,
                BackendContract == LicenseBackendContract.AppScoped
                    ? $"apps/inklight/{path}"
                    : path);
        }

        /// <summary>
        /// A null setting falls back to app-scoped. Matching is case-sensitive, so any other
        /// string, including "Legacy", throws InvalidDataException.
        /// </summary>
        internal LicenseRuntimeConfiguration WithDeploymentContract(string? contract) =>
            this with
            {
                BackendContract = contract switch
                {
                    "legacy" => LicenseBackendContract.Legacy,
                    "app-scoped" or null => LicenseBackendContract.AppScoped,
                    _ => throw new InvalidDataException(
                        "Unknown licensing backend contract.")
                }
            };
    }
