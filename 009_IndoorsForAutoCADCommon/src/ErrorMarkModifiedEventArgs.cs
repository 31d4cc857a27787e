/*
 * Event data pairing an error's Guid with an erased flag, both set once in the constructor and
 * read-only afterward.
 */
using System;

namespace IndoorsForAutoCAD.Common
{
    public class ErrorMarkModifiedEventArgs : EventArgs
    {
        public Guid ErrorId { get; private set; }
        public bool Erased { get; private set; }

        public ErrorMarkModifiedEventArgs(Guid errorId, bool erased)
        {
            ErrorId = errorId;
            Erased = erased;
        }
    }
}
