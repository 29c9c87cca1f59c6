/*
 * Restores focus after buttons act and turns drags on the page strip into page moves, using small
 * handler objects that hold a reference back to the view. InteractionState remembers how the
 * cancel and tool buttons got focus, and moves focus when the cancel button hides. It also follows
 * a strip press until it becomes a drag, then runs the move command on release. ScrollSync resizes
 * pages and mirrors scroll offsets, and PageFocus moves the shared editor frame into the focused
 * page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Core.Controls;
using Core.ViewModels;

namespace Core.Views;

public partial class DocumentDetailView : ContentPage {
    /// <summary>
    /// If the tool can't take focus, focus goes to the selected strip item instead, or to the strip
    /// itself when that item has no container.
    /// </summary>
    private void FocusToolOrStrip(Control tool, NavigationMethod method) {
        Control control;
        if (!tool.IsEffectivelyEnabled) {
            control = PageStrip.ContainerFromIndex(PageStrip.SelectedIndex) ?? PageStrip;
        }
        else {
            control = tool;
        }
        control.Focus(method);
    }

    private sealed class InteractionState {
        public NavigationMethod? cancelFocus;
        public NavigationMethod toolMethod;
        public ListBoxItem? target;
        public (ListBoxItem Item, Point Start)? pressed;
        public DocumentDetailView view = null!;

        internal void OnGotFocus(object? sender, FocusChangedEventArgs e) {
            // The method is kept only while the cancel button has focus, so focus is restored only
            // if cancel was focused when it hid.
            cancelFocus = e.Source != view.CancelButton ? null : e.NavigationMethod;
        }

        internal void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e) {
            if (e.Property != Visual.IsVisibleProperty || e.NewValue is not false || cancelFocus is not { } method) {
                return;
            }
            // Cleared before posting, so a second hide doesn't queue another focus move.
            cancelFocus = null;
            Dispatcher.UIThread.Post(() => {
                Control control;
                if (!view.RevealOutputButton.IsEffectivelyEnabled) {
                    control = view.PageStrip.ContainerFromIndex(view.PageStrip.SelectedIndex) ?? view.PageStrip;
                }
                else {
                    control = view.RevealOutputButton;
                }
                control.Focus(method);
            });
        }

        internal void OnToolGotFocus(object? sender, FocusChangedEventArgs e) {
            toolMethod = e.NavigationMethod;
        }

        internal void OnToolClick(object? sender, RoutedEventArgs e) {
            // Only a button that still has focus is recorded; a click on any other source clears
            // _usedTool.
            view._usedTool = e.Source is Button { IsFocused: true } button ? (button, toolMethod) : null;
        }

        internal void SetDropTarget(ListBoxItem? item) {
            target?.Classes.Remove("dropTarget");
            target = item;
            target?.Classes.Add("dropTarget");
        }

        internal void OnStripPointerPressed(object? sender, PointerPressedEventArgs e) {
            ListBoxItem? item;
            // A press counts only when pages are editable, the left button is down and the source
            // is inside a strip item; otherwise any earlier press is dropped.
            if (view._viewModel is { CanEditPages: true }
                && e.GetCurrentPoint(view.PageStrip).Properties.IsLeftButtonPressed
                && (item = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)) != null) {
                pressed = (item, e.GetPosition(view.PageStrip));
            }
            else {
                pressed = null;
            }
        }

        internal void OnStripPointerMoved(object? sender, PointerEventArgs e) {
            if (pressed is not { } press) {
                return;
            }
            var (item, start) = press;
            var point = e.GetPosition(view.PageStrip);
            // The drag starts at a Manhattan distance of 8. From (10,10), a move to (14,13) gives
            // 7 and is ignored, while (15,14) gives 9 and starts the drag.
            if (!item.Classes.Contains("dragged") && Math.Abs(point.Y - start.Y) + Math.Abs(point.X - start.X) < 8) {
                return;
            }
            item.Classes.Add("dragged");
            var over = view.StripItemAt(point.Y);
            int index = over == null ? -1 : view.PageStrip.IndexFromContainer(over);
            // Within 24 units of the top or bottom edge, the neighbouring item is scrolled into
            // view, and the index checks keep it in range.
            if (point.Y < 24 && index > 0) {
                view.PageStrip.ScrollIntoView(index - 1);
            }
            else if (point.Y > view.PageStrip.Bounds.Height - 24 && index >= 0 && index < view.PageStrip.ItemCount - 1) {
                view.PageStrip.ScrollIntoView(index + 1);
            }
            SetDropTarget(over == item ? null : over);
        }

        internal void OnStripPointerReleased(object? sender, PointerReleasedEventArgs e) {
            if (pressed is not { } press) {
                return;
            }
            pressed = null;
            press.Item.Classes.Remove("dragged");
            // The index is read before SetDropTarget clears target, and a release with no target
            // moves nothing.
            int index = target == null ? -1 : view.PageStrip.IndexFromContainer(target);
            SetDropTarget(null);
            if (index >= 0 && view._viewModel is { } viewModel) {
                view._stripFocus = NavigationMethod.Pointer;
                PageNavigation.Run(viewModel.MovePageCommand, index);
            }
        }
    }

    private sealed class ScrollSync {
        public ScrollViewer other = null!;
        public ScrollViewer scroll = null!;
        public InteractionState state = null!;

        internal void OnScrollPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e) {
            if (e.Property == ScrollViewer.ViewportProperty) {
                state.view.SizePages();
                return;
            }
            if (e.Property == ScrollViewer.OffsetProperty) {
                if (state.view._viewModel?.ViewMode == PageViewMode.Both) {
                    other.Offset = scroll.Offset;
                }
            }
        }
    }

    private sealed class PageFocus {
        public PageView page = null!;
        public InteractionState state = null!;

        internal void OnPageGotFocus(object? sender, FocusChangedEventArgs e) {
            // The frame moves only when this page itself got focus and the frame sits in another
            // PageView, which lets go of it first.
            if (e.Source != page || state.view.WordEditorFrame.Parent is not PageView current || current == page) {
                return;
            }
            current.Child = null;
            page.Child = state.view.WordEditorFrame;
        }
    }
}
