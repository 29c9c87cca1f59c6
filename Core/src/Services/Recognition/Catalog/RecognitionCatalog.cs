using System.Collections.Generic;
using System.Linq;

namespace Core.Services.Recognition.Catalog {
  /// <summary>
  /// The loaded model catalogue and measurement record: the packs, the presets,
  /// and the basis this machine's measurements are for.
  /// </summary>
  public sealed class RecognitionCatalog {
    /// <summary>
    /// Stores the lists it is given without copying, so the catalogue reflects later changes a
    /// caller makes through them.
    /// </summary>
    internal RecognitionCatalog(IReadOnlyList<ModelPack> packs, IReadOnlyList<RecognitionPreset> presets,
        MeasurementBasis basis, IReadOnlyList<PresetId> staleMeasurements) {
      Packs = packs;
      Presets = presets;
      Basis = basis;
      StaleMeasurements = staleMeasurements;
    }

    public IReadOnlyList<ModelPack> Packs { get; }
    public IReadOnlyList<RecognitionPreset> Presets { get; }
    public MeasurementBasis Basis { get; }

    /// <summary>Presets whose measurement is stale.</summary>
    public IReadOnlyList<PresetId> StaleMeasurements { get; }

    /// <summary>
    /// Returns null when no preset has the id; with duplicate ids the first in list order wins.
    /// Equality is the == operator defined on PresetId.
    /// </summary>
    public RecognitionPreset? Find(PresetId id) => Presets.FirstOrDefault(preset => preset.Id == id);
  }
}
