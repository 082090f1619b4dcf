using System;
using System.Windows;
using System.Windows.Controls;

namespace SollaTia.Controls;

public class ScrollViewerAutoScrollToEndHandler : DependencyObject, IDisposable
{
    private readonly ScrollViewer _mScrollViewer;

    private bool _mDoScroll = true;

    /// <summary>
    ///     Creates a new handler that keeps the given scroll viewer scrolled to its end.
    /// </summary>
    public ScrollViewerAutoScrollToEndHandler(
        ScrollViewer scrollViewer)
    {
        _mScrollViewer = scrollViewer ??
                         throw new ArgumentNullException(nameof(scrollViewer));

        // Start at the bottom so the first content change keeps the view pinned.
        _mScrollViewer.ScrollToEnd();

        // Hook up to the ScrollChanged event.
        _mScrollViewer.ScrollChanged += ScrollChanged;
    }

    private void ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only scrolls that leave the extent unchanged (the user's own) refresh the flag, so new
        // items keep the flag they found. Being within 5 units counts as at the end: an offset of
        // 195 against a scrollable height of 198 gives 3.
        if (e.ExtentHeightChange == 0)
        {
            // Calculate the distance between the vertical scroll bar and the end of the scrollable area.
            _mDoScroll = Math.Abs(_mScrollViewer.VerticalOffset - _mScrollViewer.ScrollableHeight) < 5;
        }

        // If ExtentHeight is changed then both ScrollableHeight and ViewportHeight are also changed together. 
        // If it's a layout update caused by items being added then we will need to scroll the content to ensure 
        // the new items are visible (if we were already at the bottom).
        if (_mDoScroll &&
            e.ExtentHeightChange != 0)
        {
            // ExtentHeight is past the scrollable range, so the viewer clamps it to the end.
            _mScrollViewer.ScrollToVerticalOffset(_mScrollViewer.ExtentHeight);
        }
    }

    /// <summary>
    /// Detaching stops the viewer from referencing this handler.
    /// </summary>
    public void Dispose()
    {
        // Unhook the handler on dispose.
        _mScrollViewer.ScrollChanged -= ScrollChanged;
    }
}
