/*
 * Lists layout region classes numbered 0 to 24 in alphabetical order of name. Because the numbers
 * are explicit, adding a member in alphabetical order would still leave every existing value
 * unchanged.
 */
namespace Core.Services.Recognition.Layout;

internal enum LayoutClass
{
    Abstract = 0,
    Algorithm = 1,
    AsideText = 2,
    Chart = 3,
    Content = 4,
    DisplayFormula = 5,
    DocTitle = 6,
    FigureTitle = 7,
    Footer = 8,
    FooterImage = 9,
    Footnote = 10,
    FormulaNumber = 11,
    Header = 12,
    HeaderImage = 13,
    Image = 14,
    InlineFormula = 15,
    Number = 16,
    ParagraphTitle = 17,
    Reference = 18,
    ReferenceContent = 19,
    Seal = 20,
    Table = 21,
    Text = 22,
    VerticalText = 23,
    VisionFootnote = 24,
}
