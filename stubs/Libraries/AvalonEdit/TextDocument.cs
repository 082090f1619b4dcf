// Stand-in for the AvalonEdit package (ICSharpCode.AvalonEdit, document part), which is not served here.
// Own code written from its callers (MyDocumentHighlighter and the text edit page): a text document
// split into lines that tells its weakly registered line trackers of every change.

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>
    /// Text of a document, edited through Replace or Text, with its lines. Each change rebuilds the
    /// line list (old lines become deleted) and calls RebuildDocument, then ChangeComplete, on every
    /// registered tracker.
    /// </summary>
    public sealed class TextDocument
    {
        private readonly Thread _owner = Thread.CurrentThread;
        private readonly List<WeakLineTracker> _trackers = new();
        private List<DocumentLine> _lines = new();
        private string _text = string.Empty;

        public TextDocument(string text)
        {
            _text = text ?? string.Empty;
            BuildLines();
        }

        public string Text
        {
            get => _text;
            set => Replace(0, _text.Length, value ?? string.Empty);
        }

        public int LineCount => _lines.Count;

        public IList<DocumentLine> Lines => _lines.AsReadOnly();

        /// <summary>
        /// Throws when called from a thread other than the one that created the document.
        /// </summary>
        public void VerifyAccess()
        {
            if (Thread.CurrentThread != _owner)
                throw new InvalidOperationException("The document can only be used from the thread that created it.");
        }

        public string GetText(int offset, int length) => _text.Substring(offset, length);

        public string GetText(DocumentLine line) => _text.Substring(line.Offset, line.Length);

        /// <summary>
        /// Replaces length characters at offset with text (length 0 inserts, empty text removes).
        /// </summary>
        public void Replace(int offset, int length, string text)
        {
            VerifyAccess();
            _text = _text.Remove(offset, length).Insert(offset, text);
            BuildLines();

            var e = new DocumentChangeEventArgs();
            foreach (var tracker in _trackers.ToArray())
                tracker.Notify(e);
        }

        internal void AddTracker(WeakLineTracker tracker) => _trackers.Add(tracker);

        internal void RemoveTracker(WeakLineTracker tracker) => _trackers.Remove(tracker);

        // Lines end at "\r\n", "\n" or "\r"; text that ends with a delimiter has an empty last line.
        private void BuildLines()
        {
            foreach (var line in _lines)
                line.IsDeleted = true;

            var lines = new List<DocumentLine>();
            int start = 0;
            for (int i = 0; i < _text.Length; i++)
            {
                char c = _text[i];
                if (c != '\r' && c != '\n')
                    continue;
                lines.Add(new DocumentLine(start, i - start, lines.Count + 1));
                if (c == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n')
                    i++;
                start = i + 1;
            }
            lines.Add(new DocumentLine(start, _text.Length - start, lines.Count + 1));
            _lines = lines;
        }
    }

    /// <summary>
    /// One line of a TextDocument: Length leaves out the line delimiter, LineNumber counts from 1.
    /// A line is deleted once a change has replaced it.
    /// </summary>
    public sealed class DocumentLine
    {
        internal DocumentLine(int offset, int length, int lineNumber)
        {
            Offset = offset;
            Length = length;
            LineNumber = lineNumber;
        }

        public int Offset { get; }

        public int Length { get; }

        public int LineNumber { get; }

        public bool IsDeleted { get; internal set; }
    }

    /// <summary>
    /// Describes a change of a TextDocument to its line trackers.
    /// </summary>
    public sealed class DocumentChangeEventArgs : EventArgs
    {
        internal DocumentChangeEventArgs()
        {
        }
    }
}
