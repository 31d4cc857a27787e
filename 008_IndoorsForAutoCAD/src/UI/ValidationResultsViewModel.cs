namespace IndoorsForAutoCAD.UI
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Input;
    using Autodesk.AutoCAD.DatabaseServices;
    using Common;
    using Resources.Localization;

    /// <summary>
    /// The results palette: the errors of the last run, filtered by check, with their marks drawn
    /// on the Indoors layer. An error whose mark the user erases leaves the list.
    /// </summary>
    public class ValidationResultsViewModel : NotifyPropertyChangedBase
    {
        private List<ErrorEntity> _allErrors;
        private List<ErrorEntity> _errors;
        private List<string> _checkNames;
        private string _selectedCheckName;
        private ErrorEntity _selectedError;

        public ValidationResultsViewModel(List<ErrorEntity> errors)
        {
            ErrorMarkReactors.Instance.ErrorMarkModified += (s, e) =>
            {
                // Every error with the erased mark's id leaves the list. The view is refiltered
                // only when at least one was removed.
                if (e.Erased && (_allErrors?.RemoveAll(error => error.GetId() == e.ErrorId) ?? 0) > 0)
                    Filter();
            };
            // Set through the property so that check names, the filter and the marks are built.
            AllErrors = errors;
        }

        public List<ErrorEntity> AllErrors
        {
            get => _allErrors;
            set
            {
                // Assigning the same list rebuilds nothing and draws no marks again.
                if (!SetProperty(ref _allErrors, value))
                    return;
                // Entry 0 is the all-errors label. A null list gives only that entry.
                CheckNames = new[] { Strings.ValidationResults_AllErrors }.Concat(value?.Select(e => e.CheckName).Distinct() ?? Enumerable.Empty<string>()).ToList();
                // The explicit Filter below also covers the case where the name was already entry
                // 0 and the setter did not filter.
                SelectedCheckName = CheckNames[0];
                Filter();
                // A null list draws no marks.
                if (value != null)
                    DrawMarks();
            }
        }

        public List<string> CheckNames
        {
            get => _checkNames;
            private set => SetProperty(ref _checkNames, value);
        }

        public string SelectedCheckName
        {
            get => _selectedCheckName;
            set
            {
                if (SetProperty(ref _selectedCheckName, value))
                    Filter();
            }
        }

        public List<ErrorEntity> Errors
        {
            get => _errors;
            private set => SetProperty(ref _errors, value);
        }

        public ErrorEntity SelectedError
        {
            get => _selectedError;
            set => SetProperty(ref _selectedError, value);
        }

        public ICommand ZoomToCommand => new RelayCommand(_ => ZoomTo(), _ => SelectedError != null);

        private void Filter()
        {
            // Entry 0 matches every error. A null error list gives null Errors.
            Errors = _allErrors?.Where(e => SelectedCheckName == CheckNames[0] || e.CheckName == SelectedCheckName).ToList();
        }

        /// <summary>
        /// Marks every error (squares at its points, a hatch over its outline), sized to the unit
        /// boundaries, and watches the marks.
        /// </summary>
        private void DrawMarks()
        {
            // Keyed by mark object id, so an erased mark leads back to its error.
            var marks = new Dictionary<ObjectId, Guid>();
            var boundaryLayer = LayerConfiguration.Load()?.UnitBoundaryLayer;
            using (var manager = new ErrorMarksManager(EntityUtils.GetEntityExtents(new List<string> { boundaryLayer })))
            {
                Active.Document.UsingTransaction(tr =>
                {
                    var space = (BlockTableRecord)tr.GetObject(Active.Database.CurrentSpaceId, OpenMode.ForWrite);
                    foreach (var error in _allErrors)
                    {
                        foreach (var id in manager.CreateMark(tr, error.GetMarkupPoints()))
                            marks[id] = error.GetId();
                        // A null id means no hatch was made, and only real ids are tracked.
                        var hatchId = manager.HatchPolyline(tr, space, error.GetHatchPolyline(), error.Entity);
                        if (!hatchId.IsNull)
                            marks[hatchId] = error.GetId();
                    }
                });
            }
            // Registered once the transaction has ended and the manager is disposed.
            ErrorMarkReactors.Instance.Register(Active.Database, marks);
        }

        /// <summary>
        /// Zooms the drawing to the selected error's points and outline, with a tenth as margin.
        /// </summary>
        private void ZoomTo()
        {
            var points = SelectedError.GetMarkupPoints();
            // The outline is disposed once its vertices are copied.
            using (var outline = SelectedError.GetHatchPolyline())
            {
                if (outline != null)
                    points.AddRange(Enumerable.Range(0, outline.NumberOfVertices).Select(outline.GetPoint3dAt));
            }
            // An error without points or outline is not zoomed to.
            if (points.Count == 0)
                return;

            double minX = points.Min(p => p.X), minY = points.Min(p => p.Y), maxX = points.Max(p => p.X), maxY = points.Max(p => p.Y);
            // The margin is a tenth of the larger side and at least 1. For a 50 by 20 extent it is
            // 5. A single point gives 1, so the window is 2 by 2.
            double margin = Math.Max(Math.Max(maxX - minX, maxY - minY) / 10, 1);
            // Invariant culture keeps the decimal point, because a decimal comma would split the
            // coordinate.
            string Corner(double x, double y) => string.Format(CultureInfo.InvariantCulture, "{0},{1}", x, y);
            // The underscore asks for the English command name and the dot for the built-in
            // command.
            Active.Document.SendCommand($"_.ZOOM _W {Corner(minX - margin, minY - margin)} {Corner(maxX + margin, maxY + margin)}", true, false);
        }
    }
}
