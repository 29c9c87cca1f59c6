using System;
using System.Collections.Generic;

namespace Core.Services.Recognition.Catalog {
  /// <summary>
  /// Tesseract, with the languages it recognises. It ships with the app, so
  /// it needs no model file.
  /// </summary>
  public sealed record TesseractSpec(string Languages) : EngineSpec {
    /// <summary>
    /// The empty list is a shared instance, so every call returns the same object and nothing is
    /// allocated per call.
    /// </summary>
    public override IReadOnlyList<PackFile> Files => Array.Empty<PackFile>();
  }

  /// <summary>
  /// An engine with no runnable artefact; it needs no model file.
  /// </summary>
  public sealed record NullEngineSpec : EngineSpec {
    /// <summary>
    /// Returns an empty list, like Tesseract; callers cannot tell the two apart by their files
    /// alone.
    /// </summary>
    public override IReadOnlyList<PackFile> Files => Array.Empty<PackFile>();
  }
}
