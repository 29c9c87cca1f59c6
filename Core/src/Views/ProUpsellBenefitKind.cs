namespace Core.Views;

/// <summary>
/// Identifies which Pro benefit the user's blocked tool demonstrates, so the ledger can mark it
/// as <see cref="ProUpsellBenefit.IsCurrent"/>.
/// </summary>
public enum ProUpsellBenefitKind
{
    /// <summary>Personal: clean output.</summary>
    Clean,
    /// <summary>Personal: rewrite.</summary>
    Rewrite,
    /// <summary>Personal: replace original files.</summary>
    ReplaceOriginal,
    /// <summary>Personal: structured export.</summary>
    StructuredExport,
    /// <summary>Business: hot folders.</summary>
    HotFolders,
    /// <summary>Business: command-line use.</summary>
    Cli,
    /// <summary>Business: name tokens.</summary>
    NameTokens,
}
