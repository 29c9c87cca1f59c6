/*
 * Lists the page encoding choices, with Original as 0 and so the default.
 */
namespace Core.Services.Export;

public enum PageEncoding
{
    Original = 0,
    Smaller = 1,
    Reduced = 2,
    Bilevel = 3,
}
