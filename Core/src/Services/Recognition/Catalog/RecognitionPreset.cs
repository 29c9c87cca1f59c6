using System;
using System.Collections.Generic;

namespace Core.Services.Recognition.Catalog {
  /// <summary>
  /// A named, versioned recipe for turning imagery into text: the device it
  /// runs on, the engine that does the work, the preprocess and postprocess
  /// pipelines, and whether it is offered on every machine or only after a
  /// fresh measurement.
  /// </summary>
  public sealed record RecognitionPreset(PresetId Id, ComputeDevice Device, EngineSpec Engine,
      IReadOnlyList<string> Preprocess, IReadOnlyList<string> Postprocess, bool BenchOnly,
      ConfidenceCalibration? Confidence, PresetMeasurement? Measurement) {
    /// <summary>
    /// The hash of the preset's definition; empty unless set.
    /// </summary>
    public string DefinitionHash { get; init; } = "";
  }

  /// <summary>
  /// A bench result for a preset. The accelerator it ran on lives on the basis
  /// - comparable only within one basis - so it is not repeated here.
  /// </summary>
  public sealed record PresetMeasurement(string RunId, DateTimeOffset MeasuredAt,
      double Accuracy, double PagesPerSecond, double? PeakVramMb);

  /// <summary>
  /// The machine a set of measurements was taken on: the frozen-answer-key and
  /// corpus hashes plus the hardware. A measurement taken under a different
  /// basis is not comparable, so it is stale rather than trusted.
  /// </summary>
  public sealed record MeasurementBasis(string FrozenHash, string CorpusHash, string Cpu,
      string? Gpu, HardwareProbe.AcceleratorKind? GpuKind);
}
