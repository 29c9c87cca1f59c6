using Core.Services.Licensing;

namespace Core.Views;

/// <summary>
/// Maps CTA kinds onto the tier they unlock.
/// </summary>
/// <remarks>
/// The recovery / credential kinds (<c>RestoreLicence</c>, <c>Verify</c>) unlock no tier.
/// </remarks>
public static class ProUpsellActionExtensions
{
    /// <summary>The tier a purchase CTA unlocks, or <c>null</c> for recovery / credential kinds.</summary>
    public static LicenseTier? Tier(this ProUpsellAction action) => action switch
    {
        ProUpsellAction.BuyPersonal => LicenseTier.Personal,
        ProUpsellAction.BuyBusiness => LicenseTier.Business,
        _ => null,
    };
}
