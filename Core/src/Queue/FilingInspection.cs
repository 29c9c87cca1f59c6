using System.Runtime.InteropServices;
using Core.Services.Recognition;

namespace Core.Queue;

/// <summary>
/// Reads the flags a PDF carries before it is filed: scripts,
/// attachments, encryption and form fields. The bytes are read
/// first, then the PDFium scope opens around them.
/// </summary>
internal static class FilingInspection
{
	private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

	/// <summary>
	/// A file that cannot be read yields no flags.
	/// </summary>
	public static async Task<FilingRisks> InspectAsync(string path)
	{
		byte[] data;
		try
		{
			// The bytes are read before the PDFium gate is taken, so file I/O never holds the
			// lock.
			data = await PdfPages.ReadPinnedAsync(path, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			Log.Warn(e, "Inspecting {Path} for filing flags failed", path);

			// Read and permission failures flag nothing rather than blocking filing; other
			// exceptions still propagate.
			return FilingRisks.None;
		}

		return Inspect(data);
	}

	private static FilingRisks Inspect(byte[] data)
	{
		// All PDFium calls below run under this gate, so only one thread uses the library at a
		// time.
		using var gate = Pdfium.Gate.EnterScope();

		Pdfium.EnsureInitialized();

		var document = Pdfium.FPDF_LoadMemDocument64
		(
			Marshal.UnsafeAddrOfPinnedArrayElement(data, 0),
			(nuint) data.Length,
			0
		);

		if (document == 0)
		{
			// A document that will not open for want of a password is
			// encrypted; any other failure to open flags nothing.
			var err = Pdfium.FPDF_GetLastError();
			// Either a missing password or an unsupported security handler counts as encrypted.
			var passworded = err is Pdfium.FPDF_ERR_PASSWORD or Pdfium.FPDF_ERR_SECURITY;

			return passworded ? FilingRisks.Encryption : FilingRisks.None;
		}

		try
		{
			return
			(
				(Pdfium.FPDFDoc_GetJavaScriptActionCount(document) > 0
					? FilingRisks.JavaScript : FilingRisks.None)
				| (Pdfium.FPDFDoc_GetAttachmentCount(document) > 0
					? FilingRisks.EmbeddedFiles : FilingRisks.None)
				| (Pdfium.FPDF_GetSecurityHandlerRevision(document) != -1
					? FilingRisks.Encryption : FilingRisks.None)
				| (HasFormFields(document) ? FilingRisks.FormFields : FilingRisks.None)
			);
		}
		finally
		{
			// Runs even when a flag check throws, so the document handle is released on every
			// path.
			Pdfium.FPDF_CloseDocument(document);

			// PDFium reads from the pinned buffer until the document
			// is closed.
			GC.KeepAlive(data);
		}
	}

	/// <summary>
	/// Walks the pages for an annotation that is a form field.
	/// Pushbuttons are skipped.
	/// </summary>
	private static bool HasFormFields(nint document)
	{
		// Field types are read through a form-fill environment, which
		// takes a pinned config struct with its version set.
		var config = GC.AllocateArray<byte>(1024, pinned: true);

		// The first field of the config struct is its version; the rest of the buffer stays
		// zeroed.
		config[0] = 1;

		var env = Pdfium.FPDFDOC_InitFormFillEnvironment
		(
			document,
			Marshal.UnsafeAddrOfPinnedArrayElement(config, 0)
		);

		try
		{
			if (env == 0)
			{
				return false;
			}

			// Stops at the first qualifying field, so page order only affects how soon it returns.
			for (var p = Pdfium.FPDF_GetPageCount(document) - 1; p >= 0; p--)
			{
				var page = Pdfium.FPDF_LoadPage(document, p);

				if (page == 0)
				{
					continue;
				}

				try
				{
					for (var a = Pdfium.FPDFPage_GetAnnotCount(page) - 1; a >= 0; a--)
					{
						var annot = Pdfium.FPDFPage_GetAnnot(page, a);
						var field = Pdfium.FPDFAnnot_GetFormFieldType(env, annot);

						// The annotation is closed before the test so the early return leaves no
						// handle open.
						Pdfium.FPDFPage_CloseAnnot(annot);

						// -1 error, 0 none, 1 pushbutton.
						if (field is > 0 and not 1)
						{
							return true;
						}
					}
				}
				finally
				{
					// Pages are closed even when a field is found mid-page.
					Pdfium.FPDF_ClosePage(page);
				}
			}

			return false;
		}
		finally
		{
			if (env != 0)
			{
				Pdfium.FPDFDOC_ExitFormFillEnvironment(env);
			}

			GC.KeepAlive(config);
		}
	}
}
