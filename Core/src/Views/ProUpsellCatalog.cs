using Core.Localization;
using Core.Services.Licensing;

namespace Core.Views;

/// <summary>
/// One row of the upgrade prompt's benefit ledger.
/// </summary>
/// <param name="Glyph">Icon font glyph codepoint.</param>
/// <param name="Text">Resolved, localized benefit copy.</param>
/// <param name="IsCurrent">True for the benefit tied to the tool the user hit the wall on.</param>
public sealed record ProUpsellBenefit(string Glyph, string Text, bool IsCurrent);

/// <summary>
/// The static catalog of what Pro adds over Free, mapping license tiers to benefit copy.
/// </summary>
/// <remarks>
/// Rows are listed in display order.
/// </remarks>
public static class ProUpsellCatalog
{
    // (benefit, tier that unlocks it, glyph, locale key).
    private static readonly (ProUpsellBenefitKind Kind, LicenseTier Tier, string Glyph, string LocaleKey)[] Rows =
    [
        (ProUpsellBenefitKind.Clean, LicenseTier.Personal, "\uF1C1", "Pro.Upsell.Benefit.Clean"),
        (ProUpsellBenefitKind.Rewrite, LicenseTier.Personal, "\uF2F1", "Pro.Upsell.Benefit.Rewrite"),
        (ProUpsellBenefitKind.ReplaceOriginal, LicenseTier.Personal, "\uF0C5", "Pro.Upsell.Benefit.ReplaceOriginal"),
        (ProUpsellBenefitKind.StructuredExport, LicenseTier.Personal, "\uF15C", "Pro.Upsell.Benefit.StructuredExport"),
        (ProUpsellBenefitKind.HotFolders, LicenseTier.Business, "\uF07B", "Pro.Upsell.Benefit.HotFolders"),
        (ProUpsellBenefitKind.Cli, LicenseTier.Business, "\uF120", "Pro.Upsell.Benefit.Cli"),
        (ProUpsellBenefitKind.NameTokens, LicenseTier.Business, "\uF02C", "Pro.Upsell.Benefit.NameTokens"),
    ];

    /// <summary>Map a gated tool to its <see cref="ProUpsellBenefitKind"/>, or <c>null</c> when it has no matching benefit.</summary>
    public static ProUpsellBenefitKind? KindFor(GatedFeature feature) => feature switch
    {
        GatedFeature.CleanOutput => ProUpsellBenefitKind.Clean,
        GatedFeature.HotFolders => ProUpsellBenefitKind.HotFolders,
        GatedFeature.ReplaceOriginal => ProUpsellBenefitKind.ReplaceOriginal,
        GatedFeature.StructuredExport => ProUpsellBenefitKind.StructuredExport,
        GatedFeature.Cli => ProUpsellBenefitKind.Cli,
        GatedFeature.NameTokens => ProUpsellBenefitKind.NameTokens,
        _ => null,
    };

    /// <summary>
    /// The ordered benefit ledger, filtered to what <paramref name="offer"/> actually unlocks.
    /// </summary>
    public static IReadOnlyList<ProUpsellBenefit> Benefits(LicenseTier offer, GatedFeature? feature,
        ILocalizationService localizer)
    {
        // A null feature, or one KindFor cannot map, leaves current null, so no row is marked
        // current. If the blocked tool maps to a Business benefit while only Personal is offered,
        // that row is filtered out and no row is highlighted either. Rewrite has no gated feature
        // mapped to it, so it never becomes current.
        ProUpsellBenefitKind? current = feature.HasValue ? KindFor(feature.Value) : null;

        // Rows whose tier is at or below the offered tier are kept, so this relies on LicenseTier
        // ordering Personal below Business. Offering Business yields all seven rows, offering
        // Personal only the first four. Row order in the array is the display order, since nothing
        // here sorts.
        return Rows
            .Where(row => row.Tier <= offer)
            .Select(row => new ProUpsellBenefit(
                row.Glyph,
                localizer.GetString(row.LocaleKey),
                row.Kind == current))
            .ToList();
    }
}
