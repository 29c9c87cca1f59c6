using System;
using System.Collections.Generic;
using System.Linq;
using Core.Services.Recognition;


namespace Core.Services.Export;

/// <summary>One page in the order it ships, and how far it is turned.</summary>
/// <param name="Number">One-based number of the page in the recognized document.</param>
/// <param name="Rotation">Quarter turns, clockwise: 0 to 3.</param>
public readonly record struct OutputPage(int Number, int Rotation = 0)
{
  /// <summary>Every page of a document, in order, unturned.</summary>
  public static OutputPage[] Every(int count) =>
    Enumerable.Range(1, count).Select(number => new OutputPage(number)).ToArray();
}


/// <summary>Every page of a recognized document, the order it ships in, and how far each is turned.</summary>
public sealed record RecognizedDocument(string Path,
                                        IReadOnlyList<RecognizedPage> Pages,
                                        IReadOnlyList<OutputPage>? Order = null)
{
  /// <summary>The order — every page as recognized when none was left.</summary>
  public IReadOnlyList<OutputPage> OutputOrder => Order ?? OutputPage.Every(Pages.Count);


  /// <summary>The pages as they ship: the kept ones, in order.</summary>
  public IReadOnlyList<RecognizedPage> OutputPages
  {
    get
    {
      // Without an order the recognized list is returned as is, not copied.
      if (Order is null)
        return Pages;

      var cut = new List<RecognizedPage>();
      // Page numbers are one-based, so number 1 maps to index 0; a number outside 1..Pages.Count
      // throws here. A page listed twice ships twice.
      cut.AddRange(from page in Order select Pages[page.Number - 1]);
      return cut.AsReadOnly();
    }
  }


  /// <summary>The length of the file the text came from, when known.</summary>
  public long? OriginalLength { get; init; }
}
