using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using Core.Services.Recognition.Catalog;

namespace Core.Services.Recognition;

/// <summary>
/// One attempt while activating a preset: the device asked for, how the
/// attempt ended, and the error behind it, if any.
/// </summary>
public sealed record ActivationAttempt(PresetId Preset, ComputeDevice Requested, AttemptOutcome Outcome, Exception? Error = null);
