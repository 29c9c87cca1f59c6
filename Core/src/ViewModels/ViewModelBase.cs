/*
 * Base for view models that lets subclasses hand disposables to one shared container, which
 * disposes them together when the view model is disposed.
 */
using ReactiveUI.Primitives.Disposables;
using System;

namespace Core.ViewModels;

public abstract class ViewModelBase : ReactiveUI.ReactiveObject, IDisposable
{
    private readonly MultipleDisposable _disposables = new MultipleDisposable();

    /// <summary>
    /// Returns its argument unchanged so a subclass can register and assign in one expression.
    /// </summary>
    protected T RegisterDisposable<T>(T disposable) where T : IDisposable
    {
        _disposables.Add(disposable);
        return disposable;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Registered disposables are released only when disposing is true.
        if (disposing)
        {
            _disposables.Dispose();
        }
    }
}
