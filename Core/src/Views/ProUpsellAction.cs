using Core.Services.Licensing;

namespace Core.Views;

/// <summary>
/// Which action an upgrade prompt's button performs.
/// </summary>
public enum ProUpsellAction
{
    /// <summary>Buy Personal.</summary>
    BuyPersonal,
    /// <summary>Upgrade to Business.</summary>
    BuyBusiness,
    /// <summary>Restore an existing licence.</summary>
    RestoreLicence,
    /// <summary>Verify an existing licence.</summary>
    Verify,
}
