using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using IndoorsForAutoCAD.Common;

namespace IndoorsForAutoCAD
{
    /// <summary>
    /// Watches the error marks drawn in one drawing and reports each mark erased or restored.
    /// </summary>
    internal class ErrorMarkReactors
    {
        public static ErrorMarkReactors Instance { get; } = new ErrorMarkReactors();

        public event EventHandler<ErrorMarkModifiedEventArgs> ErrorMarkModified;

        private Database _database;
        private Dictionary<ObjectId, Guid> _marks = new Dictionary<ObjectId, Guid>();

        /// <summary>
        /// Watches the marks (mark id to error id) in place of any watched before.
        /// </summary>
        public void Register(Database database, Dictionary<ObjectId, Guid> marks)
        {
            UnRegister();
            _database = database;
            _marks = marks;
            _database.ObjectErased += Database_ObjectErased;
        }

        public void UnRegister()
        {
            if (_database != null)
                _database.ObjectErased -= Database_ObjectErased;
            _database = null;
            _marks = new Dictionary<ObjectId, Guid>();
        }

        private void Database_ObjectErased(object sender, ObjectErasedEventArgs e)
        {
            if (!Active.ValidationErrors.PauseReactors && _marks.TryGetValue(e.DBObject.ObjectId, out Guid errorId))
                ErrorMarkModified?.Invoke(this, new ErrorMarkModifiedEventArgs(errorId, e.Erased));
        }
    }
}
