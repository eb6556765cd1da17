/*
 * Keeps scroll-viewer content clear of overlaying scroll bars and adds padding around
 * brought-into-view elements, app-wide, through two class handlers registered at module load. Each
 * ScrollChanged on a viewer calls Update, which widens the content presenter's right or bottom
 * margin by the thickness of a visible bar that shares the presenter's grid column or row. The
 * presenter's first margin is kept in the TemplateMargin attached property, so every update adds
 * to that base instead of piling up.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObreZa.Foundation;

/// <summary>Keeps scroll-viewer content clear of scroll bars that overlay it.</summary>
internal static class ScrollBarRoom
{
    /// <summary>Padding kept around list items and around elements brought into view.</summary>
    internal const double Edge = 6;
    /// <summary>
    /// Per thread; true only while a padded request is being re-issued, so the nested request
    /// raised by BringIntoView passes through untouched.
    /// </summary>
    [ThreadStatic] static bool t_bringing;
    /// <summary>
    /// Interlocked.Exchange lets only the first call register, even if Register is also called
    /// directly.
    /// </summary>
    static int s_registered;

    [ModuleInitializer]
    internal static void Register()
    {
        if (Interlocked.Exchange(ref s_registered, 1) == 1) return;

        // Class handlers reach every scroll viewer, including ones created later.
        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((sender, e) =>
            {
                // Only the viewer's own events count; ones bubbling up from nested viewers are
                // ignored.
                if (sender is ScrollViewer viewer && ReferenceEquals(e.OriginalSource, viewer))
                    Update(viewer);
            }));

        // A request to show a whole element is repeated with Edge of room around it.
        EventManager.RegisterClassHandler(
            typeof(FrameworkElement),
            FrameworkElement.RequestBringIntoViewEvent,
            new RequestBringIntoViewEventHandler((sender, e) =>
            {
                // Only whole-element requests (empty TargetRect) raised by the element itself with
                // a real size qualify; a 100×20 element becomes the rect (-6, -6, 112, 32).
                if (t_bringing || sender is not FrameworkElement element ||
                    !ReferenceEquals(e.OriginalSource, element) ||
                    !ReferenceEquals(e.TargetObject, element) ||
                    !e.TargetRect.IsEmpty || element.ActualWidth <= 0 || element.ActualHeight <= 0) return;

                // The original request is marked handled so only the padded one takes effect.
                e.Handled = true;
                t_bringing = true;
                try
                {
                    element.BringIntoView(new Rect(
                        -Edge, -Edge,
                        element.ActualWidth + 2 * Edge,
                        element.ActualHeight + 2 * Edge));
                }
                finally { t_bringing = false; }
            }));
    }

    internal static void Update(ScrollViewer? viewer)
    {
        // ActualWidth is 0 before the first layout pass, so the desired size stands in.
        static double Thickness(double actual, double desired)
            => actual > 0 ? actual : desired;

        // Template parts are resolved through the viewer's own template.
        if (viewer?.Template?.FindName("PART_ScrollContentPresenter", viewer)
                is not FrameworkElement presenter) return;

        // List boxes get room around their items unless a margin is already set.
        if (viewer.TemplatedParent is ListBox &&
            VisualTreeHelper.GetChildrenCount(presenter) > 0 &&
            VisualTreeHelper.GetChild(presenter, 0) is ItemsPresenter items &&
            items.Margin == new Thickness()) items.Margin = new Thickness(Edge);

        var vertical = viewer.Template.FindName("PART_VerticalScrollBar", viewer) as FrameworkElement;
        var horizontal = viewer.Template.FindName("PART_HorizontalScrollBar", viewer) as FrameworkElement;
        // For a visible 12-wide vertical bar inside the presenter's columns, right is 12; a bar
        // beside the content gives 0.
        double right = viewer.ComputedVerticalScrollBarVisibility == Visibility.Visible &&
            vertical != null && Covers(vertical, presenter, columns: true)
                ? Thickness(vertical.ActualWidth, vertical.DesiredSize.Width) : 0;
        double bottom = viewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible &&
            horizontal != null && Covers(horizontal, presenter, columns: false)
                ? Thickness(horizontal.ActualHeight, horizontal.DesiredSize.Height) : 0;
        // The base margin is recorded only once a bar first needs room; when bars later hide,
        // right and bottom drop to 0 and the margin returns to this base.
        var baseMargin = presenter.GetValue(TemplateMarginProperty) as Thickness?;
        if (baseMargin is null)
        {
            if (right == 0 && bottom == 0) return;
            baseMargin = presenter.Margin;
            presenter.SetValue(TemplateMarginProperty, baseMargin);
        }

        var margin = new Thickness(
            baseMargin.Value.Left,
            baseMargin.Value.Top,
            baseMargin.Value.Right + right,
            baseMargin.Value.Bottom + bottom);
        // Skipping equal values avoids a layout pass, and with it another ScrollChanged.
        if (presenter.Margin != margin) presenter.Margin = margin;
    }

    /// <summary>
    /// Walks up from the presenter to its ancestor that is a direct child of the bar's Grid. With
    /// that area at column 0 span 2, a bar in column 1 covers it (0 ≤ 1 &lt; 2); a bar in column 2
    /// does not.
    /// </summary>
    static bool Covers(FrameworkElement bar, FrameworkElement presenter, bool columns)
    {
        // Bars live in the ControlTemplate's private Grid; move up to its direct child.
        if (VisualTreeHelper.GetParent(bar) is not Grid grid) return false;
        var child = (DependencyObject)presenter;
        while (child != null && VisualTreeHelper.GetParent(child) != grid)
            child = VisualTreeHelper.GetParent(child);
        if (child is not UIElement area) return false;

        int start = columns ? Grid.GetColumn(area) : Grid.GetRow(area);
        int span = columns ? Grid.GetColumnSpan(area) : Grid.GetRowSpan(area);
        int position = columns ? Grid.GetColumn(bar) : Grid.GetRow(bar);
        return position >= start && position < start + span;
    }

    /// <summary>
    /// Nullable, so null means no base margin has been recorded yet.
    /// </summary>
    static readonly DependencyProperty TemplateMarginProperty =
        DependencyProperty.RegisterAttached(
            "TemplateMargin", typeof(Thickness?), typeof(ScrollBarRoom));
}
