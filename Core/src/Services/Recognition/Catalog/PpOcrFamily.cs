/*
 * Lists the recognition model families, with V5 as 0 and thus the default.
 */
namespace Core.Services.Recognition.Catalog;

public enum PpOcrFamily
{
    V5 = 0,
    V6 = 1,
}
