using System;
using System.Collections.Generic;

namespace SollaTia.Controls.AvalonEditAddon
{
/// <summary>
/// Represents a service that can show squiggly lines under a section of text.
/// </summary>
public interface ITextMarkerService
{
    /// <summary>
    /// Creates a squiggly line marker under the specified text segment.
    /// All offsets existing before the text segment are preserved, offsets inside the text segment
    /// are deleted.
    /// </summary>
    ITextMarker Create(int startOffset, int length);

    /// <summary>
    /// Gets the list of text markers.
    /// </summary>
    IEnumerable<ITextMarker> TextMarkers { get; }

    /// <summary>
    /// Removes the specified text marker.
    /// </summary>
    void Remove(ITextMarker marker);

    /// <summary>
    /// Removes all text markers for which the predicate evaluates to true.
    /// </summary>
    void RemoveAll(Predicate<ITextMarker> predicate);

    /// <summary>
    /// Finds all text markers at the specified offset.
    /// </summary>
    /// <param name="offset">A text offset.</param>
    /// <returns>A list of text markers.</returns>
    IEnumerable<ITextMarker> GetMarkersAtOffset(int offset);
}

/// <summary>
/// Values combine as bits. Underline styles sit in the low bits and scroll-bar marks start at
/// 0x0100.
/// </summary>
[Flags]
public enum TextMarkerTypes
{
    /// <summary>
    /// Because None is zero, HasFlag(None) is always true. Test the other members instead.
    /// </summary>
    None = 0,
    
    /// <summary>
    /// Displays a squiggly underline.
    /// </summary>
    SquigglyUnderline = 0x0001,
    
    /// <summary>
    /// Displays a normal underline.
    /// </summary>
    NormalUnderline = 0x0002,
    
    /// <summary>
    /// Displays a dotted underline
    /// </summary>
    DottedUnderline = 0x0004,
    
    /// <summary>
    /// Displays a line in the scroll bar.
    /// </summary>
    LineInScrollBar = 0x0100,
    
    /// <summary>
    /// Displays a triangle pointing to the right side (towards the scroll bar)
    /// </summary>
    ScrollBarRightTriangle = 0x0400,
    
    /// <summary>
    /// Displays a triangle pointing to the left side (towards the scroll bar)
    /// </summary>
    ScrollBarLeftTriangle = 0x0800,
    
    /// <summary>
    /// Displays a circle in the scroll bar
    /// </summary>
    CircleInScrollBar = 0x1000
}
}
