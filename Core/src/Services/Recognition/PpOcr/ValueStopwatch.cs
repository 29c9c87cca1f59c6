namespace Core.Services.Recognition.PpOcr;

/// <summary>
/// Allocation-free <see cref="System.Diagnostics.Stopwatch"/> replacement backed by
/// <see cref="System.Diagnostics.Stopwatch.GetTimestamp"/>. Shared by every engine module under
/// <c>PpOcr/</c> for diagnostic-only timing logs.
/// </summary>
internal readonly struct ValueStopwatch
{
    /// <summary>
    /// Zero is reserved to mean "never started". That is what default(ValueStopwatch) holds, so
    /// IsActive is false for any instance not made by StartNew.
    /// </summary>
    private readonly long _startTimestamp;

    /// <summary>
    /// Whether this stopwatch was obtained via <see cref="StartNew"/>.
    /// </summary>
    public bool IsActive => _startTimestamp != 0;

    /// <summary>
    /// Private, so StartNew is the only way to get a nonzero start timestamp.
    /// </summary>
    private ValueStopwatch(long startTimestamp) => _startTimestamp = startTimestamp;

    /// <summary>
    /// Starts a new stopwatch.
    /// </summary>
    /// <returns>An active <see cref="ValueStopwatch"/> reporting elapsed time from now.</returns>
    public static ValueStopwatch StartNew() => new(System.Diagnostics.Stopwatch.GetTimestamp());

    /// <summary>
    /// Returns the elapsed time represented by the specified timestamps.
    /// </summary>
    /// <param name="startingTimestamp">Stopwatch timestamp captured when timing began.</param>
    /// <param name="endingTimestamp">Stopwatch timestamp captured when timing ended.</param>
    /// <returns>The elapsed time between the two timestamps.</returns>
    public static TimeSpan GetElapsedTime(long startingTimestamp, long endingTimestamp) =>
        System.Diagnostics.Stopwatch.GetElapsedTime(startingTimestamp, endingTimestamp);

    /// <summary>
    /// Gets the total elapsed time measured by the current instance.
    /// </summary>
    /// <returns>A <see cref="TimeSpan"/> representing the total elapsed time since the stopwatch was started.</returns>
    /// <exception cref="InvalidOperationException">Thrown if the stopwatch is not active (i.e., uninitialized).</exception>
    public TimeSpan GetElapsedTime()
    {
        // Without this check, a default instance would measure from timestamp zero and return a
        // meaningless span instead of failing.
        if (!IsActive)
        {
            throw new InvalidOperationException("An uninitialized, or 'default', ValueStopwatch cannot be used to get elapsed time.");
        }

        // The clock is read on every call, so repeated reads keep growing while the struct itself
        // never changes.
        var currentTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        return GetElapsedTime(_startTimestamp, currentTimestamp);
    }

    /// <summary>
    /// Gets the elapsed time in milliseconds.
    /// </summary>
    public double ElapsedMilliseconds => GetElapsedTime().TotalMilliseconds;
}
