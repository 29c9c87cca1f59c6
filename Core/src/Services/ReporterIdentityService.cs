namespace Core.Services;

/// <summary>
/// Production reporter-identity service. <see cref="InstallId"/> is read from
/// <see cref="IReporterIdentityStore"/>; <see cref="SessionId"/> is generated
/// anew for each instance.
/// </summary>
public sealed class ReporterIdentityService : IReporterIdentityService
{
    public ReporterIdentityService(IReporterIdentityStore store)
    {
        // Read once here, so a later change to the store's value is not seen by this instance.
        InstallId = store.InstallId;
        // A new value per instance; one per run only if a single instance is created.
        SessionId = Guid.NewGuid();
    }

    public Guid InstallId { get; }

    public Guid SessionId { get; }
}
