/*
 * Declares the native PDFium entry points the program calls, with the constants and structs they
 * take, plus one shared lock and a once-only initializer. Handles are plain nint values, and
 * whoever gets one from a Load or Create call pairs it with the matching Close or Destroy call.
 * Callers take Gate, call EnsureInitialized, then make their calls while still holding the lock.
 */
using System.Runtime.InteropServices;

namespace Core.Services.Recognition;

/// <summary>
/// The libpdfium calls the program makes (public/fpdfview.h, fpdf_edit.h, fpdf_text.h,
/// fpdf_annot.h, fpdf_formfill.h, fpdf_ppo.h, fpdf_save.h...). PDFium is not thread safe: every
/// call runs under <see cref="Gate"/>.
/// </summary>
internal static class Pdfium
{
    private const string Library = "pdfium";

    /// <summary>Held around every PDFium call.</summary>
    public static readonly Lock Gate = new();

    /// <summary>
    /// A plain static flag, which holds only because every read and write of it happens under Gate.
    /// </summary>
    private static bool initialized;

    /// <summary>Initializes the library once; call under <see cref="Gate"/>.</summary>
    public static void EnsureInitialized()
    {
        if (initialized) return;
        // PDFium needs this before any other call. The flag is set only after it returns, so the
        // flag alone keeps it from running twice.
        FPDF_InitLibrary();
        initialized = true;
    }

    // FPDF_GetLastError
    public const uint FPDF_ERR_PASSWORD = 4;
    /// <summary>
    /// Five means the document uses a security handler PDFium cannot open; four, above, means a
    /// missing or wrong password.
    /// </summary>
    public const uint FPDF_ERR_SECURITY = 5;

    // FPDF_RenderPageBitmap flags
    public const int FPDF_ANNOT = 0x01;

    // FPDFBitmap_CreateEx formats
    public const int FPDFBitmap_BGRA = 4;

    /// <summary>
    /// Four floats in C order, so it can be passed by value or as out directly. In PDF page space y
    /// grows upward, so Top is normally the larger of Top and Bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FS_RECTF
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
    }

    /// <summary>FPDF_FILEWRITE: the version (1) and the block writer PDFium calls.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FileWrite
    {
        public int Version;
        /// <summary>
        /// A pointer from Marshal.GetFunctionPointerForDelegate over a WriteBlock. The delegate
        /// must stay reachable until FPDF_SaveAsCopy returns, or the callback can be collected
        /// mid-save.
        /// </summary>
        public nint WriteBlock;
    }

    /// <summary>FPDF_FILEWRITE.WriteBlock: non-zero on success.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int WriteBlock(nint self, nint data, CULong size);

    [DllImport(Library)] private static extern void FPDF_InitLibrary();

    // Documents
    [DllImport(Library)] public static extern nint FPDF_LoadMemDocument64(nint dataBuffer, nuint size, nint password);
    [DllImport(Library)] public static extern nint FPDF_CreateNewDocument();
    [DllImport(Library)] public static extern void FPDF_CloseDocument(nint document);
    /// <summary>
    /// Meaningful right after a failed call, such as a zero handle from FPDF_LoadMemDocument64, and
    /// compared with the FPDF_ERR constants above.
    /// </summary>
    [DllImport(Library)] public static extern uint FPDF_GetLastError();
    [DllImport(Library)] public static extern int FPDF_GetPageCount(nint document);
    [DllImport(Library)] public static extern int FPDF_GetSecurityHandlerRevision(nint document);
    [DllImport(Library)] public static extern int FPDF_GetSignatureCount(nint document);
    [DllImport(Library)] public static extern int FPDFDoc_GetJavaScriptActionCount(nint document);
    [DllImport(Library)] public static extern int FPDFDoc_GetAttachmentCount(nint document);
    /// <summary>
    /// pageRange points to a one-based range string such as "1,3,5-7", or is zero for every page;
    /// index is where the pages go in the destination.
    /// </summary>
    [DllImport(Library)] public static extern bool FPDF_ImportPages(nint destination, nint source, nint pageRange, int index);
    [DllImport(Library)] public static extern bool FPDF_MovePages(nint document, int[] pageIndices, CULong pageIndicesLength, int destinationPageIndex);
    /// <summary>
    /// FPDF_BOOL is a C int. DllImport's default bool marshalling reads four bytes, which fits, and
    /// the same holds for every bool return here.
    /// </summary>
    [DllImport(Library)] public static extern bool FPDF_SaveAsCopy(nint document, ref FileWrite fileWrite, uint flags);

    // Pages
    [DllImport(Library)] public static extern nint FPDF_LoadPage(nint document, int index);
    [DllImport(Library)] public static extern void FPDF_ClosePage(nint page);
    [DllImport(Library)] public static extern float FPDF_GetPageWidthF(nint page);
    [DllImport(Library)] public static extern float FPDF_GetPageHeightF(nint page);
    [DllImport(Library)] public static extern bool FPDF_GetPageBoundingBox(nint page, out FS_RECTF rect);
    /// <summary>
    /// These two map between page points and the pixels of a render into the rectangle startX,
    /// startY, sizeX by sizeY. rotate counts quarter turns clockwise, 0 to 3, as in
    /// FPDF_RenderPageBitmap.
    /// </summary>
    [DllImport(Library)] public static extern bool FPDF_PageToDevice(nint page, int startX, int startY, int sizeX, int sizeY, int rotate, double pageX, double pageY, out int deviceX, out int deviceY);
    [DllImport(Library)] public static extern bool FPDF_DeviceToPage(nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int deviceX, int deviceY, out double pageX, out double pageY);
    [DllImport(Library)] public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    [DllImport(Library)] public static extern void FPDFPage_Delete(nint document, int index);
    /// <summary>
    /// Gives 0 to 3 quarter turns clockwise.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFPage_GetRotation(nint page);
    [DllImport(Library)] public static extern void FPDFPage_SetRotation(nint page, int rotate);
    [DllImport(Library)] public static extern bool FPDFPage_TransFormWithClip(nint page, nint matrix, in FS_RECTF clipRect);
    /// <summary>
    /// Writes the page's object changes into its content stream. Edits made with the page-object
    /// calls below are not saved until this runs.
    /// </summary>
    [DllImport(Library)] public static extern bool FPDFPage_GenerateContent(nint page);
    /// <summary>
    /// The page takes over the object, so an inserted object is not passed to FPDFPageObj_Destroy.
    /// </summary>
    [DllImport(Library)] public static extern void FPDFPage_InsertObject(nint page, nint pageObject);

    // Bitmaps
    [DllImport(Library)] public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);
    [DllImport(Library)] public static extern bool FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);
    /// <summary>
    /// When caller memory was given as firstScan, that memory must stay pinned until this runs.
    /// </summary>
    [DllImport(Library)] public static extern void FPDFBitmap_Destroy(nint bitmap);

    // Text layer
    [DllImport(Library)] public static extern nint FPDFText_LoadPage(nint page);
    [DllImport(Library)] public static extern void FPDFText_ClosePage(nint textPage);
    [DllImport(Library)] public static extern int FPDFText_CountChars(nint textPage);
    [DllImport(Library)] public static extern uint FPDFText_GetUnicode(nint textPage, int index);
    [DllImport(Library)] public static extern bool FPDFText_GetLooseCharBox(nint textPage, int index, out FS_RECTF rect);

    // Page objects
    [DllImport(Library)] public static extern nint FPDFText_LoadCidType2Font(nint document, byte[] fontData, uint fontDataSize, string toUnicodeCmap, byte[] cidToGidMapData, uint cidToGidMapDataSize);
    [DllImport(Library)] public static extern void FPDFFont_Close(nint font);
    [DllImport(Library)] public static extern nint FPDFPageObj_CreateTextObj(nint document, nint font, float fontSize);
    [DllImport(Library)] public static extern bool FPDFText_SetCharcodes(nint textObject, uint[] charcodes, nuint count);
    [DllImport(Library)] public static extern bool FPDFTextObj_SetTextRenderMode(nint text, int renderMode);
    /// <summary>
    /// The out order is left, bottom, right, top, unlike FS_RECTF; the call returns non-zero on
    /// success.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFPageObj_GetBounds(nint pageObject, out float left, out float bottom, out float right, out float top);
    [DllImport(Library)] public static extern void FPDFPageObj_Destroy(nint pageObject);
    /// <summary>
    /// a to f are the PDF matrix terms, applied on top of the object's current matrix.
    /// </summary>
    [DllImport(Library)] public static extern void FPDFPageObj_Transform(nint pageObject, double a, double b, double c, double d, double e, double f);
    [DllImport(Library)] public static extern bool FPDFPageObj_SetFillColor(nint pageObject, uint r, uint g, uint b, uint a);
    [DllImport(Library)] public static extern nint FPDFPageObj_CreateNewPath(float x, float y);
    /// <summary>
    /// fillMode 0 is no fill, 1 even-odd and 2 nonzero winding.
    /// </summary>
    [DllImport(Library)] public static extern bool FPDFPath_SetDrawMode(nint path, int fillMode, bool stroke);
    [DllImport(Library)] public static extern bool FPDFPath_MoveTo(nint path, float x, float y);
    [DllImport(Library)] public static extern bool FPDFPath_LineTo(nint path, float x, float y);
    [DllImport(Library)] public static extern bool FPDFPath_BezierTo(nint path, float x1, float y1, float x2, float y2, float x3, float y3);
    [DllImport(Library)] public static extern bool FPDFPath_Close(nint path);

    // Forms and annotations
    [DllImport(Library)] public static extern nint FPDFDOC_InitFormFillEnvironment(nint document, nint formInfo);
    [DllImport(Library)] public static extern void FPDFDOC_ExitFormFillEnvironment(nint formHandle);
    [DllImport(Library)] public static extern int FPDFPage_GetAnnotCount(nint page);
    [DllImport(Library)] public static extern nint FPDFPage_GetAnnot(nint page, int index);
    [DllImport(Library)] public static extern void FPDFPage_CloseAnnot(nint annotation);
    /// <summary>
    /// Returns -1 when the annotation is not a form field.
    /// </summary>
    [DllImport(Library)] public static extern int FPDFAnnot_GetFormFieldType(nint formHandle, nint annotation);
}
