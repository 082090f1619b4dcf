// Stand-in for the AvalonEdit package (ICSharpCode.AvalonEdit, document part), which is not served here.
// Own code written from its callers (MyDocumentHighlighter): the line-tracker interface and its weak
// registration on a TextDocument.

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>
    /// Told of the changes of a TextDocument. This document rebuilds its lines on every change, so it
    /// calls RebuildDocument and then ChangeComplete; the finer calls are part of the interface only.
    /// </summary>
    public interface ILineTracker
    {
        void BeforeRemoveLine(DocumentLine line);

        void SetLineLength(DocumentLine line, int newTotalLength);

        void LineInserted(DocumentLine insertionPos, DocumentLine newLine);

        void RebuildDocument();

        void ChangeComplete(DocumentChangeEventArgs e);
    }

    /// <summary>
    /// Registers a tracker on a document through a weak reference, so the document does not keep
    /// the tracker alive; once the tracker is collected, the next change deregisters it.
    /// </summary>
    public sealed class WeakLineTracker
    {
        private readonly TextDocument _document;
        private readonly WeakReference<ILineTracker> _target;

        private WeakLineTracker(TextDocument document, ILineTracker target)
        {
            _document = document;
            _target = new WeakReference<ILineTracker>(target);
        }

        public static WeakLineTracker Register(TextDocument document, ILineTracker target)
        {
            var weakTracker = new WeakLineTracker(document, target);
            document.AddTracker(weakTracker);
            return weakTracker;
        }

        public void Deregister() => _document.RemoveTracker(this);

        internal void Notify(DocumentChangeEventArgs e)
        {
            if (!_target.TryGetTarget(out var target))
            {
                Deregister();
                return;
            }
            target.RebuildDocument();
            target.ChangeComplete(e);
        }
    }
}
