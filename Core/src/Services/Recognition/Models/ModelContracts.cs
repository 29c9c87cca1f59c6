/*
 * Defines the recognition model store. Installing a RecognitionPreset reports
 * ModelInstallProgress, importing from a path returns a list of strings, and Prune runs
 * synchronously. A constant names the models client.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Core.Services.Recognition.Catalog;

namespace Core.Services.Recognition.Models;

public interface IModelStore
{
    Task InstallAsync(
        RecognitionPreset preset,
        IProgress<ModelInstallProgress> progress,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<string>> ImportAsync(string path, CancellationToken cancellationToken);
    void Prune();
}

public static class RecognitionHttpClientNames
{
    public const string Models = "recognition-models";
}
