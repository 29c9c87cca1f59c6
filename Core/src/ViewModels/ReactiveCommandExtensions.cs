/*
 * Runs a reactive command directly with an optional parameter, through its ICommand Execute
 * method.
 */
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.Primitives;

namespace Core.ViewModels;

internal static class ReactiveCommandExtensions
{
    public static void Fire<TParam, TResult>(
        this ReactiveCommand<TParam, TResult> command,
        TParam parameter = default)
    {
        ((ICommand)command).Execute(parameter);
    }
}
