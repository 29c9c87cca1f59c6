/*
 * Immutable value records describing licensing outcomes: the current tier and proof state, the
 * activated machines, and the failure code of a license operation or a machine listing. Each
 * record keeps its positional parameters in private readonly fields behind init accessors, so
 * instances can be copied with `with` expressions and still compare by value. The result records
 * report success only when their failure is LicenseFailure.None. Static instances such as Free,
 * Lapsed and NotConfigured provide shared presets.
 */
namespace Core.Services.Licensing;

public sealed partial record LicenseState(
    LicenseTier Tier,
    LicenseProofState ProofState,
    DateTimeOffset? ProofExpiresAt = null)
    {
        private readonly LicenseTier _tier = Tier;
        private readonly LicenseProofState _proofState = ProofState;
        private readonly DateTimeOffset? _proofExpiresAt = ProofExpiresAt;
        /// <summary>
        /// Not tied to a positional parameter, so it holds the enum default unless set through
        /// ActivationFailure in an object initializer or a `with` expression.
        /// </summary>
        private readonly LicenseFailure _activationFailure;
        /// <summary>
        /// The trial fields start with no expiry, no id and not ended, and change only through
        /// their init accessors.
        /// </summary>
        private readonly DateTimeOffset? _trialExpiresAt = null;
        private readonly string? _trialLicenseId = null;
        private readonly bool _trialEnded = false;
        /// <summary>
        /// Free carries no proof, while Lapsed keeps the Free tier but marks the proof as lapsed,
        /// so callers can tell a never-licensed state from an expired one by ProofState alone.
        /// </summary>
        public static LicenseState Free { get; } = new(LicenseTier.Free, LicenseProofState.None);
        public static LicenseState Personal { get; } = new(LicenseTier.Personal, LicenseProofState.Valid);
        public static LicenseState Business { get; } = new(LicenseTier.Business, LicenseProofState.Valid);
        public static LicenseState Lapsed { get; } = new(LicenseTier.Free, LicenseProofState.Lapsed);
        public LicenseTier Tier { get => _tier; init => _tier = value; }
        public LicenseProofState ProofState { get => _proofState; init => _proofState = value; }
        public DateTimeOffset? ProofExpiresAt { get => _proofExpiresAt; init => _proofExpiresAt = value; }
        public LicenseFailure ActivationFailure { get => _activationFailure; init => _activationFailure = value; }
        public DateTimeOffset? TrialExpiresAt { get => _trialExpiresAt; init => _trialExpiresAt = value; }
        public string? TrialLicenseId { get => _trialLicenseId; init => _trialLicenseId = value; }
        public bool TrialEnded { get => _trialEnded; init => _trialEnded = value; }

        /// <summary>
        /// An upgrade is offered only from the Personal tier outside a trial, so Free and Business
        /// states always return false here.
        /// </summary>
        public bool CanUpgradeToBusiness => Tier == LicenseTier.Personal && !IsTrial;
    }

public sealed record LicenseMachine(
    string Id,
    string DisplayName,
    bool IsCurrent,
    DateTimeOffset ActivatedAt)
    {
        private readonly string _id = Id;
        private readonly string _displayName = DisplayName;
        private readonly bool _isCurrent = IsCurrent;
        private readonly DateTimeOffset _activatedAt = ActivatedAt;
        public string Id { get => _id; init => _id = value; }
        public string DisplayName { get => _displayName; init => _displayName = value; }
        public bool IsCurrent { get => _isCurrent; init => _isCurrent = value; }
        public DateTimeOffset ActivatedAt { get => _activatedAt; init => _activatedAt = value; }
    }

public sealed record LicenseOperationResult(LicenseFailure Failure)
    {
        private readonly LicenseFailure _failure = Failure;
        /// <summary>
        /// These are shared immutable instances that are reused rather than allocated for each
        /// call.
        /// </summary>
        public static LicenseOperationResult Success { get; } = new(LicenseFailure.None);
        public static LicenseOperationResult NotConfigured { get; } = new(LicenseFailure.NotConfigured);
        public LicenseFailure Failure { get => _failure; init => _failure = value; }

        /// <summary>
        /// Success comes solely from the failure code, so a result carrying any other code,
        /// NotConfigured included, reports false.
        /// </summary>
        public bool Succeeded => Failure == LicenseFailure.None;
    }

public sealed record LicenseMachineListResult(
    IReadOnlyList<LicenseMachine> Machines,
    LicenseFailure Failure)
    {
        private readonly IReadOnlyList<LicenseMachine> _machines = Machines;
        private readonly LicenseFailure _failure = Failure;
        /// <summary>
        /// Pairs an empty machine list with the failure, so callers that read Machines after a
        /// failure get zero items rather than null.
        /// </summary>
        public static LicenseMachineListResult NotConfigured { get; } = new([], LicenseFailure.NotConfigured);
        public IReadOnlyList<LicenseMachine> Machines { get => _machines; init => _machines = value; }
        public LicenseFailure Failure { get => _failure; init => _failure = value; }

        /// <summary>
        /// As with operation results, any failure other than None means the machine list should not
        /// be treated as authoritative.
        /// </summary>
        public bool Succeeded => Failure == LicenseFailure.None;
    }
