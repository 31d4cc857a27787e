using System;
using System.Windows.Input;

namespace ArcGISForCad.UI.Common
{
    /// <summary>
    /// Shows the wait cursor until disposed, then puts back the cursor that was set before.
    /// </summary>
    public sealed class WaitCursor : IDisposable
    {
        private readonly Cursor _previous = Mouse.OverrideCursor;

        public WaitCursor() => Mouse.OverrideCursor = Cursors.Wait;

        public void Dispose() => Mouse.OverrideCursor = _previous;
    }
}
