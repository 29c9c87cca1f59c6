/*
 * Wraps one CheckMember as a bindable row: an include toggle and a thumbnail that notify the view
 * on change, plus two localized labels built from the member's file name, page and position.
 */
using Core.Localization;
using Core.Queue;
using ReactiveUI;

namespace Core.ViewModels;

/// <summary>
/// View model for a globally excluded member. Member backs the Include toggle;
/// Page holds the row thumbnail.
/// </summary>
public sealed class CheckOther : ViewModelBase
{
    private CheckMember _member;
    private bool _included;
    private Avalonia.Media.Imaging.Bitmap? _page;

    public CheckOther(CheckMember member)
    {
        _member = member;
        // Every row starts with its toggle on.
        _included = true;
    }

    public CheckMember Member => _member;

    public bool IsIncluded
    { get => _included; set => this.RaiseAndSetIfChanged(ref _included, value); }

    public Avalonia.Media.Imaging.Bitmap? Page
    { get => _page; set => this.RaiseAndSetIfChanged(ref _page, value); }

    /// <summary>
    /// The ordinal is shown one-based, so ordinal 0 formats as 1; the text is rebuilt on each read.
    /// </summary>
    public string Place => LocalizationService.Current.Format("Check.Member",
        _member.Job.FileName, _member.Word.Page, _member.Word.Ordinal+1);
    public string IncludeName => LocalizationService.Current.Format("Check.Member.Include",
        _member.Job.FileName, _member.Word.Page, _member.Word.Ordinal+1);
 }
