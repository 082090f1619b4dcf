/*
 * Checks an AvalonEdit document as a WireSock-style configuration and marks each bad line with a
 * red squiggly underline whose tooltip holds the error. A full pass (ProcessDocument) clears every
 * marker and re-checks the document top to bottom, carrying the current section from header to
 * header. The line-tracker callbacks re-check only the lines an edit touches, looking back through
 * the text to find the line's section. Each error is also reported to the shared
 * WireSockProfileView through Invalidate(false, message), and a full pass first calls
 * Invalidate(true, null).
 */
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using System;
using WireSock.Core;
using SollaTia.Controls.AvalonEditAddon;
using SollaTia.Properties;
using SollaTia.ViewModel;

namespace SollaTia
{
    public class MyDocumentHighlighter : ILineTracker, IDisposable
    {
        private readonly TextDocument? _document;
        /// <summary>
        /// Registered with the document in the constructor; Dispose deregisters it so the document
        /// stops calling back into this object.
        /// </summary>
        private readonly WeakLineTracker? _weakLineTracker;
        private readonly ITextMarkerService? _textMarkerService;

        private bool _isDisposed;
        private readonly WireSockProfileView _wireSockProfileView;

        public MyDocumentHighlighter(TextDocument? document, ITextMarkerService? textMarkerService,
            WireSockProfileView wireSockProfileView)
        {
            _document = document;
            // Throws if called off the document's owner thread, so the highlighter must be built
            // on the UI thread that owns the document.
            document?.VerifyAccess();
            _weakLineTracker = WeakLineTracker.Register(document!, this);
            _textMarkerService = textMarkerService;
            _wireSockProfileView = wireSockProfileView;
        }

        public void Dispose()
        {
            // The flag makes a second Dispose call a no-op, so the tracker is deregistered at most
            // once.
            if (!_isDisposed)
            {
                _weakLineTracker?.Deregister();
            }

            _isDisposed = true;
        }

        void ILineTracker.BeforeRemoveLine(DocumentLine line)
        {
            // Clears markers over the line's text before the line leaves the document, so no
            // squiggle is left on a removed range.
            RemoveMarker(line.Offset, line.Length);
        }

        void ILineTracker.SetLineLength(DocumentLine line, int newTotalLength)
        {
            // The text is read with the new total length, which includes the line delimiter, and
            // then trimmed; RemoveMarker still uses the line's current Length.
            string? s = _document?.GetText(line.Offset, newTotalLength).Trim();

            RemoveMarker(line.Offset, line.Length);

            // LineNumber is 1-based, but ProcessLine and Document_GetSectionName take a 0-based
            // index, hence the minus one.
            ProcessLine(line.LineNumber - 1, s, line.Offset, s?.Length ?? 0);
        }

        void ILineTracker.LineInserted(DocumentLine insertionPos, DocumentLine newLine)
        {
            string? s = _document?.GetText(newLine).Trim();

            RemoveMarker(newLine.Offset, newLine.Length);

            ProcessLine(newLine.LineNumber - 1, s, newLine.Offset, newLine.Length);

            if (newLine.LineNumber < _document?.LineCount)
            {
                DocumentLine? nextLine = _document?.Lines[newLine.LineNumber];
                if (nextLine != null)
                {
                    string? nextLineText = _document?.GetText(nextLine.Offset, nextLine.Length).Trim();

                    RemoveMarker(nextLine.Offset, nextLine.Length);

                    ProcessLine(nextLine.LineNumber - 1, nextLineText, nextLine.Offset, nextLine.Length);
                }
            }
        }

        void ILineTracker.RebuildDocument()
        {
            ProcessDocument();
        }

        void ILineTracker.ChangeComplete(DocumentChangeEventArgs e)
        {
        }

        /// <summary>
        /// Does nothing without a marker service. With no tooltip the marker shows the underline
        /// and carries no message.
        /// </summary>
        private void InsertMarker(int startOffset, int length, string? toolTip = null)
        {
            if (_textMarkerService == null)
            {
                return;
            }
            var marker = _textMarkerService.Create(startOffset, length);

            marker.MarkerTypes = TextMarkerTypes.SquigglyUnderline;
            marker.MarkerColor = Colors.Red;
            if (toolTip != null)
                marker.ToolTip = toolTip;
        }

        private void RemoveMarker(int startOffset, int length)
        {
            // A marker goes if its start or its end falls inside the inclusive range [start, start
            // + length]. For offset 10 and length 5 that range is 10 to 15, and a marker that
            // starts before 10 and ends after 15 is kept.
            int endOffset = startOffset + length;

            _textMarkerService?.RemoveAll(marker =>
                (marker.StartOffset >= startOffset && marker.StartOffset <= endOffset) ||
                (marker.EndOffset >= startOffset && marker.EndOffset <= endOffset));
        }

        /// <summary>
        /// Scans backward from the line above lineNumber (0-based) to the first line and returns
        /// the name of the nearest section header, whether or not that name is valid. For
        /// lineNumber 4 it reads indexes 3, 2, 1, 0. It returns null for lineNumber 0 or when no
        /// header is found.
        /// </summary>
        private string? Document_GetSectionName(int lineNumber)
        {
            string? sectionName = null;

            if (lineNumber > 0)
            {
                int i = lineNumber - 1;
                var lines = _document?.Lines;
                if (lines != null)
                {
                    do
                    {
                        string? lineText = _document?.GetText(lines[i]);

                        if (!string.IsNullOrEmpty(lineText))
                        {
                            var (isSection, section) = WireSockConfigValidator.IsSection(lineText);
                            if (isSection)
                            {
                                sectionName = section;
                                break;
                            }
                        }
                        i--;
                    }
                    while (i >= 0);
                }
            }

            return sectionName;
        }

        /// <summary>
        /// Only the key decides: an empty value for any of the five listed keys throws a
        /// FormatException, which the callers' catch blocks turn into a marker and an Invalidate
        /// call.
        /// </summary>
        private static void ValidateMandatoryField(string section, string key, string value)
        {
            if (key == "Address" || key == "PrivateKey" || key == "Endpoint" || key == "PublicKey" || key == "AllowedIPs")
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new FormatException(string.Format(Resources.xstrFormatFieldCantBeEmpty, key));
                }
            }
        }

        /// <summary>
        /// Checks a single line during editing: blank text and comments are skipped. A header is
        /// marked only if its name is invalid. A key=value line needs a parseable pair, a section
        /// header somewhere above it and a value that passes validation.
        /// </summary>
        private void ProcessLine(int lineNumber, string? lineText, int offset, int length)
        {
            if (string.IsNullOrEmpty(lineText))
            {
                return;
            }

            if (WireSockConfigValidator.IsComment(lineText))
            {
                return;
            }

            var (isSection, section) = WireSockConfigValidator.IsSection(lineText);
            if (isSection)
            {
                if (!WireSockConfigValidator.IsValidSection(section))
                {
                    InsertMarker(offset, length, string.Format(Resources.xstrFormatInvalidSectionName, section));
                    _wireSockProfileView.Invalidate(false, string.Format(Resources.xstrFormatInvalidSectionName, section));
                }

                return;
            }

            try
            {
                if (!WireSockConfigValidator.ParseKeyValue(lineText, out string key, out string value))
                {
                    InsertMarker(offset, length, Resources.xstrInvalidParameter);
                    _wireSockProfileView.Invalidate(false, Resources.xstrInvalidParameter);
                    return;
                }

                // Unlike ProcessDocument, which carries the section forward, this looks the
                // section up from the text, because an edit can land anywhere.
                string? currentSection = Document_GetSectionName(lineNumber);
                if (string.IsNullOrEmpty(currentSection))
                {
                    InsertMarker(offset, length, Resources.xstrSectionIsNonAvailible);
                    _wireSockProfileView.Invalidate(false, Resources.xstrSectionIsNonAvailible);
                    return;
                }

                if (WireSockConfigValidator.IsValidValue(currentSection, key, value))
                {
                    ValidateMandatoryField(currentSection, key, value);
                    // A valid line clears the view's error text, even if another line is still
                    // marked.
                    _wireSockProfileView.Error = string.Empty;
                }
                else
                {
                    InsertMarker(offset, length, string.Format(Resources.xstrFormatInvalidParameter, key));
                    _wireSockProfileView.Invalidate(false, string.Format(Resources.xstrFormatInvalidParameter, key));
                }
            }
            catch (Exception vex)
            {
                // Any exception from parsing, validation or the mandatory-field check marks the
                // whole line with the exception's message.
                InsertMarker(offset, length, vex.Message);

                _wireSockProfileView.Invalidate(false, vex.Message);
            }
        }

        /// <summary>
        /// Rebuilds every marker from scratch; the line-tracker callbacks only patch the lines an
        /// edit touches.
        /// </summary>
        public void ProcessDocument()
        {
            if (_document == null)
            {
                return;
            }

            var lines = _document?.Lines;

            if (lines == null)
            {
                return;
            }

            // Clears all markers and resets the view's state before checking, so only errors from
            // this pass remain.
            _textMarkerService?.RemoveAll(_ => true);
            _wireSockProfileView.Invalidate(true, null);

            // Holds the last valid header's name. Keys above any header are checked against an
            // empty section name.
            string section = string.Empty;

            foreach (var documentLine in lines)
            {
                string line;
                if (!documentLine.IsDeleted)
                {
                    line = _document.GetText(documentLine).Trim();
                }
                else
                {
                    continue;
                }

                // Here, unlike in ProcessLine, the WireSock prefix is stripped before the line is
                // checked.
                var lineText = WireSockConfigValidator.TrimAndStripWireSockPrefix(line);

                if (string.IsNullOrEmpty(lineText))
                {
                    continue;
                }

                if (WireSockConfigValidator.IsComment(lineText))
                {
                    continue;
                }

                var (isSection, sectionName) = WireSockConfigValidator.IsSection(lineText);
                if (isSection)
                {
                    if (WireSockConfigValidator.IsValidSection(sectionName))
                    {
                        // An invalid header is marked but does not replace the current section, so
                        // keys under it are checked against the previous valid section.
                        section = sectionName;
                    }
                    else
                    {
                        InsertMarker(documentLine.Offset, documentLine.Length, string.Format(Resources.xstrFormatInvalidSectionName, sectionName));
                        _wireSockProfileView.Invalidate(false, string.Format(Resources.xstrFormatInvalidSectionName, sectionName));
                    }
                }
                else
                {
                    string value = string.Empty;
                    try
                    {
                        if (!WireSockConfigValidator.ParseKeyValue(lineText, out string key, out value))
                        {
                            InsertMarker(documentLine.Offset, documentLine.Length, Resources.xstrInvalidParameter);
                            _wireSockProfileView.Invalidate(false, Resources.xstrInvalidParameter);
                            continue;
                        }

                        if (WireSockConfigValidator.IsValidValue(section, key, value))
                        {
                            ValidateMandatoryField(section, key, value);
                        }
                        else
                        {
                            InsertMarker(documentLine.Offset, documentLine.Length, string.Format(Resources.xstrFormatInvalidParameter, key));
                            _wireSockProfileView.Invalidate(false, string.Format(Resources.xstrFormatInvalidParameter, key));
                        }
                    }
                    catch (Exception vex)
                    {
                        // Only the first occurrence of the value in the trimmed line is
                        // underlined, not the whole line. With an empty value, IndexOf returns 0
                        // and the marker has zero length.
                        int pos = line.IndexOf(value, 0, StringComparison.Ordinal);

                        InsertMarker(documentLine.Offset + pos, value.Length, vex.Message);

                        _wireSockProfileView.Invalidate(false, vex.Message);
                    }
                }
            }
        }
    }
}
