/*
 * Runs the AI onboarding wizard window: it adds keyboard navigation to the path radio buttons and
 * the cloud provider list, copies command text to the clipboard, and builds a step header from the
 * view model's step indicators. The view-model constructor subscribes to CloseRequested and then
 * hooks PropertyChanged and StepIndicators.CollectionChanged. OnClosed unhooks both and disposes
 * the subscription. Escape closes the window with false, and Enter runs the Finish or Next
 * command. When the step becomes CloudConnection, focus moves to the endpoint or API key box once
 * layout has run.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using Core.ViewModels;

namespace Core.Views
{
    public partial class AiOnboardingWizardDialog : Window
    {
        /// <summary>
        /// Set only by AttachViewModel and cleared on close, so it is null with the parameterless
        /// constructor; every handler that reads it checks for null first.
        /// </summary>
        private AiOnboardingWizardViewModel _viewModel;
        /// <summary>
        /// Holds the CloseRequested subscription so that OnClosed can release it.
        /// </summary>
        private readonly MultipleDisposable _onClosed = new();

        public AiOnboardingWizardDialog()
        {
            InitializeComponent();
            AttachPathChoiceKeyboard();
            AttachProviderKeyboard();
        }

        public AiOnboardingWizardDialog(AiOnboardingWizardViewModel viewModel)
        {
            DataContext = viewModel;
            // The configured flag becomes the dialog result, so whoever awaits the dialog gets it
            // back.
            _onClosed.Add(viewModel.CloseRequested.Subscribe(configured => Close(configured)));
            InitializeComponent();
            AttachPathChoiceKeyboard();
            AttachProviderKeyboard();
            // Must run after InitializeComponent, because RefreshStepHeader fills StepHeader,
            // which only exists once the XAML is loaded.
            AttachViewModel(viewModel);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unhooks the view-model events before disposing, so no later property change reaches
            // a closed window.
            DetachViewModel();
            _onClosed.Dispose();
            base.OnClosed(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The base call runs first so that Enter is acted on only if nothing else handled it;
            // Escape closes the window whether or not it was handled.
            base.OnKeyDown(e);
            if (e.Key == Key.Escape)
            {
                Close(false);
                e.Handled = true;
                return;
            }

            if (!e.Handled && e.Key == Key.Enter)
            {
                InvokeDefaultAction(e);
            }
        }

        private void InvokeDefaultAction(KeyEventArgs e)
        {
            // Finish wins while it is visible; otherwise Next is used. If the command is missing
            // or cannot execute, the key is left unhandled.
            var button = FinishButton.IsEffectivelyVisible ? FinishButton : NextButton;
            var parameter = button.CommandParameter;
            if (button.Command?.CanExecute(parameter) != true)
            {
                return;
            }

            button.Command.Execute(parameter);
            e.Handled = true;
        }

        private void AttachPathChoiceKeyboard()
        {
            // Passing true for handledEventsToo lets the arrow keys reach this handler even after
            // the RadioButton has handled them itself.
            PathLocalRadio.AddHandler(
                InputElement.KeyDownEvent, OnPathRadioKeyDown, RoutingStrategies.Bubble, true);
            PathCloudRadio.AddHandler(
                InputElement.KeyDownEvent, OnPathRadioKeyDown, RoutingStrategies.Bubble, true);
        }

        private void OnPathRadioKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                InvokeDefaultAction(e);
                return;
            }

            // Up or Left always picks the local path and Down or Right the cloud path, whichever
            // one has focus; any other key is left unhandled.
            var target = e.Key switch
            {
                Key.Up or Key.Left => PathLocalRadio,
                Key.Down or Key.Right => PathCloudRadio,
                _ => null,
            };
            if (target is null)
            {
                return;
            }

            target.IsChecked = true;
            target.Focus();
            e.Handled = true;
        }

        private void AttachProviderKeyboard()
        {
            CloudProviderList.AddHandler(
                InputElement.KeyDownEvent, OnProviderKeyDown, RoutingStrategies.Bubble, true);
        }

        private void OnProviderKeyDown(object sender, KeyEventArgs e)
        {
            // Treats the list as a grid four items wide over a flat index. For example, Down from
            // 5 gives 9, Up from 2 gives -2 and clamps to 0, and Right at the end of a row moves
            // to the first item of the next row.
            var columns = 4;
            var delta = e.Key switch
            {
                Key.Left => -1,
                Key.Right => 1,
                Key.Up => -columns,
                Key.Down => columns,
                _ => 0,
            };
            // With no items the upper bound would be -1, below the lower bound of 0, which
            // Math.Clamp rejects by throwing.
            if (delta == 0 || CloudProviderList.ItemCount == 0)
            {
                return;
            }

            // With nothing selected the index is -1, so Right gives 0 and Down gives 3.
            CloudProviderList.SelectedIndex = Math.Clamp(
                CloudProviderList.SelectedIndex + delta, 0, CloudProviderList.ItemCount - 1);
            e.Handled = true;
        }

        private async void OnCopyWindowsInstallCommandClick(object sender, RoutedEventArgs e)
        {
            await CopyToClipboardAsync(WindowsInstallCommandText.Text);
        }

        private async void OnCopyLinuxInstallCommandClick(object sender, RoutedEventArgs e)
        {
            await CopyToClipboardAsync(LinuxInstallCommandText.Text);
        }

        private async void OnCopyPullCommandClick(object sender, RoutedEventArgs e)
        {
            await CopyToClipboardAsync(PullCommandText.Text);
        }

        /// <summary>
        /// Skips empty text and a missing clipboard. Failures are swallowed so the async void click
        /// handlers cannot raise an exception.
        /// </summary>
        private async System.Threading.Tasks.Task CopyToClipboardAsync(string text)
        {
            if (string.IsNullOrEmpty(text) || Clipboard is not { } clipboard)
            {
                return;
            }

            try
            {
                await clipboard.SetTextAsync(text);
            }
            catch
            {
                // Focused-selection manual copy is the fallback on a headless
                // or clipboard-restricted platform.
            }
        }

        private void AttachViewModel(AiOnboardingWizardViewModel viewModel)
        {
            _viewModel = viewModel;
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            viewModel.StepIndicators.CollectionChanged += OnStepIndicatorsChanged;
            RefreshStepHeader();
        }

        private void DetachViewModel()
        {
            if (_viewModel is null)
            {
                return;
            }

            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.StepIndicators.CollectionChanged -= OnStepIndicatorsChanged;
            _viewModel = null;
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AiOnboardingWizardViewModel.ActiveStepIndex))
            {
                RefreshStepHeader();
            }

            // Only the CloudConnection step moves focus; other step changes leave it where it is.
            if (e.PropertyName == nameof(AiOnboardingWizardViewModel.Step)
                && _viewModel?.Step == AiOnboardingStep.CloudConnection)
            {
                // Focus lands after the layout pass, never during it.
                Dispatcher.UIThread.Post(FocusCloudConnectionInput, DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Adding, removing or replacing an indicator rebuilds the whole header, the same as a step
        /// change.
        /// </summary>
        private void OnStepIndicatorsChanged(object sender, NotifyCollectionChangedEventArgs e) =>
            RefreshStepHeader();

        private void FocusCloudConnectionInput()
        {
            // The posted callback may run after the step has changed again or the window has
            // closed, so both are checked again here. A read-only endpoint sends focus to the API
            // key box instead.
            var viewModel = _viewModel;
            if (viewModel is null || viewModel.Step != AiOnboardingStep.CloudConnection)
            {
                return;
            }

            (viewModel.IsEndpointReadOnly ? ApiKeyBox : EndpointBox)
                .Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        }

        private void RefreshStepHeader()
        {
            var viewModel = _viewModel;
            if (viewModel is null)
            {
                return;
            }

            // Takes a snapshot of the indicators, then discards and recreates every header child
            // instead of patching them.
            var indicators = viewModel.StepIndicators.ToArray();
            StepHeader.Children.Clear();
            for (var index = 0; index < indicators.Length; index++)
            {
                StepHeader.Children.Add(CreateStepIndicator(indicators[index], index, indicators.Length));
            }
        }

        private static StackPanel CreateStepIndicator(
            AiOnboardingStepIndicator indicator,
            int index,
            int count)
        {
            // Each element gets a name with its index, so the parts of each indicator can be told
            // apart.
            var dot = new Border
            {
                Name = $"StepDot{index}",
                Classes = { "wizardStepDot" },
            };
            var halo = new Border
            {
                Name = $"StepHalo{index}",
                Classes = { "wizardStepHalo" },
                Child = dot,
            };
            var label = new TextBlock
            {
                Name = $"StepLabel{index}",
                Classes = { "wizardStepTitle" },
                Text = indicator.Label,
            };
            // Every indicator but the last gets 20 units of right margin, which spaces them out
            // without a trailing gap.
            var panel = new StackPanel
            {
                Name = $"StepIndicator{index}",
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Avalonia.Thickness(0d, 0d, index < count - 1 ? 20d : 0d, 0d),
            };
            panel.Children.Add(halo);
            panel.Children.Add(label);
            // The same done and current classes go on all four elements, so styles can target the
            // dot, the halo, the label or the panel.
            foreach (var classes in new[] { dot.Classes, halo.Classes, label.Classes, panel.Classes })
            {
                if (indicator.IsDone)
                {
                    classes.Add("done");
                }

                if (indicator.IsCurrent)
                {
                    classes.Add("current");
                }
            }

            // Presents each indicator to accessibility tools as a tab item, with a one-based
            // position out of count, for example 2 of 4.
            panel.SetValue(
                AutomationProperties.ControlTypeOverrideProperty,
                AutomationControlType.TabItem);
            AutomationProperties.SetName(panel, indicator.AutomationName);
            AutomationProperties.SetPositionInSet(panel, index + 1);
            AutomationProperties.SetSizeOfSet(panel, count);
            return panel;
        }
    }
}
