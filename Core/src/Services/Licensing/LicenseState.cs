namespace Core.Services.Licensing;

public sealed partial record LicenseState
{
    /// <summary>
    /// A trial is a state of a licence, not a tier: a trial grant carries an end date, and the
    /// tier it unlocks stays Personal until it converts. An ended trial keeps its date.
    /// </summary>
    public bool IsTrial => TrialExpiresAt is not null;
}
