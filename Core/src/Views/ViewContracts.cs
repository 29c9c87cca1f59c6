/*
 * Declares the dialog service and enums for detail and queue actions and upsell choices.
 * ConfirmAsync returns a bool, while the info and error calls return only a Task.
 */
using System.Threading.Tasks;

namespace Core.Views;

internal enum DetailAction
{
    Back = 0,
    PreviousPage = 1,
    NextPage = 2,
    MovePageUp = 3,
    MovePageDown = 4,
    ImageView = 5,
    TextView = 6,
    BothView = 7,
    ShowText = 8,
    PlainText = 9,
    ZoomIn = 10,
    ZoomOut = 11,
    FitWidth = 12,
    SaveAs = 13,
    RevealOutput = 14,
    Cancel = 15,
    CopyText = 16,
    Undo = 17,
    Redo = 18,
    Find = 19,
    Replace = 20,
    FindNext = 21,
    FindPrevious = 22,
    CloseFind = 23,
    Check = 24,
}

public interface IDialogService
{
    Task<bool> ConfirmAsync(string title, string message);
    Task ShowInfoAsync(string title, string message);
    Task ShowErrorAsync(string title, string message);
}

public enum ProUpsellAction
{
    Cancel = 0,
    /// <summary>
    /// BuyPersonal is 1 and BuyBusiness is 2, the same numbers as LicenseTier.Personal and
    /// LicenseTier.Business.
    /// </summary>
    BuyPersonal = 1,
    BuyBusiness = 2,
    EnterLicense = 3,
}

/// <summary>
/// These numbers differ from GatedFeature's, so convert by name. For example, casting
/// GatedFeature.StructuredExport (0) gives Clean, not StructuredExport (4).
/// </summary>
public enum ProUpsellBenefitKind
{
    Clean = 0,
    Rewrite = 1,
    HotFolders = 2,
    ReplaceOriginal = 3,
    StructuredExport = 4,
    Cli = 5,
    NameTokens = 6,
}

internal enum QueueAction
{
    ProcessFiles = 0,
    Scan = 1,
    Check = 2,
    CardsView = 3,
    ListView = 4,
    LargerCards = 5,
    SmallerCards = 6,
    DefaultCards = 7,
    OpenJob = 8,
    MoveToJob = 9,
    ToggleSelection = 10,
    ExtendSelection = 11,
    SelectAll = 12,
    ClearSelection = 13,
    ClearSelected = 14,
    Combine = 15,
}
