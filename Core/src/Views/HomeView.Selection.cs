/*
 * Sends both list selection changes and mirror requests through one selection-mirroring step,
 * passes search clearing on, and checks a job against the stored current id.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Core.ViewModels;
using NLog;
using ReactiveUI.Primitives;

namespace Core.Views;

public partial class HomeView : ContentPage
{
	private static readonly Logger Log = LogManager.GetCurrentClassLogger();

	private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		MirrorSelection();
	}

	private void OnClearingSearch(object sender, RoutedEventArgs e)
	{
		OnClearing();
	}

	private void OnMirrorRequested(RxVoid _)
	{
		MirrorSelection();
	}

	/// <summary>
	/// True only when the wrapped job's id equals the stored _current value.
	/// </summary>
	private bool IsCurrentJob(JobViewModel job)
	{
		return job.Job.Id == _current;
	}
}
