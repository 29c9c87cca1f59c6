namespace Core.Services.Licensing;

/// <summary>
/// Single source of truth for which license tier unlocks which gated feature.
/// <para>
/// Changing a tier boundary means editing this one registry, never scattering tier
/// comparisons across features.
/// </para>
/// <para>
/// <c>IsAllowed(Free, g)</c> answers "does a Free session get to use <c>g</c>", which
/// is always false for the paid features listed here.
/// </para>
/// </summary>
internal static class EntitlementRegistry
{
    /// <summary>
    /// A feature missing here makes RequiredTier throw KeyNotFoundException, while IsAllowed
    /// returns false, so every new GatedFeature needs an entry. Checks compare LicenseTier
    /// ordinals: a Business session passes StructuredExport because Business &gt;= Personal, which
    /// holds only while Business is declared after Personal.
    /// </summary>
    private static readonly IReadOnlyDictionary<GatedFeature, LicenseTier> RequiredTiers =
        new Dictionary<GatedFeature, LicenseTier>
        {
            [GatedFeature.StructuredExport] = LicenseTier.Personal,
            [GatedFeature.CleanOutput] = LicenseTier.Personal,
            [GatedFeature.HotFolders] = LicenseTier.Business,
            [GatedFeature.ReplaceOriginal] = LicenseTier.Personal,
            [GatedFeature.Cli] = LicenseTier.Business,
            [GatedFeature.NameTokens] = LicenseTier.Business,
        };

    /// <summary>
    /// The minimum tier whose authenticated session unlocks <paramref name="feature"/>.
    /// </summary>
    public static LicenseTier RequiredTier(GatedFeature feature)
        => RequiredTiers[feature];

    /// <summary>
    /// Whether a session at <paramref name="tier"/> may use <paramref name="feature"/> —
    /// i.e. whether its required tier is at or below <paramref name="tier"/> in
    /// <see cref="LicenseTier"/>'s ordinal order.
    /// </summary>
    public static bool IsAllowed(LicenseTier tier, GatedFeature feature)
        => RequiredTiers.TryGetValue(feature, out LicenseTier required) && tier >= required;
}
