using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace SollaTia.Controls.AvalonEditAddon
{
    /// <summary>
    /// A marked section of the text, with the tooltip that tells what is wrong there.
    /// </summary>
    public interface ITextMarker
    {
        int StartOffset { get; }

        int EndOffset { get; }

        TextMarkerTypes MarkerTypes { get; set; }

        Color MarkerColor { get; set; }

        string ToolTip { get; set; }
    }

    /// <summary>
    /// Keeps the markers of one text; the text edit page lists their tooltips. The offsets are not
    /// moved by later edits: the highlighter marks the whole text again on each change.
    /// </summary>
    public class TextMarkerService : ITextMarkerService
    {
        private readonly List<ITextMarker> _markers = new();

        public IEnumerable<ITextMarker> TextMarkers => _markers;

        public ITextMarker Create(int startOffset, int length)
        {
            var marker = new TextMarker(startOffset, startOffset + length);
            _markers.Add(marker);
            return marker;
        }

        public void Remove(ITextMarker marker) => _markers.Remove(marker);

        public void RemoveAll(Predicate<ITextMarker> predicate) => _markers.RemoveAll(predicate);

        public IEnumerable<ITextMarker> GetMarkersAtOffset(int offset) =>
            _markers.Where(marker => marker.StartOffset <= offset && offset <= marker.EndOffset);

        private sealed class TextMarker(int startOffset, int endOffset) : ITextMarker
        {
            public int StartOffset { get; } = startOffset;

            public int EndOffset { get; } = endOffset;

            public TextMarkerTypes MarkerTypes { get; set; }

            public Color MarkerColor { get; set; }

            public string ToolTip { get; set; }
        }
    }
}
