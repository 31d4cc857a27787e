/*
 * Runs every validation check over the unit boundary geometry and publishes the errors found.
 * RunChecks confirms the configured layers exist in the document, then collects the boundary
 * curves. Block references are expanded, zero-length lines are dropped, and the curves are cracked
 * at intersections. It builds one TopologyGraph from them, then creates and runs each
 * IValidationCheck type in this assembly, passing in the layer configuration. Results go to
 * Active.ValidationErrors before the show-results command is sent. An EscapeKeyMessageFilter turns
 * Escape into an OperationCanceledException thrown during message dispatch, and IsRunInProgress
 * blocks reentry and is cleared on every exit path.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using IndoorsForAutoCAD.Common;
using IndoorsForAutoCAD.Resources.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;
using MessageBox = System.Windows.MessageBox;


namespace IndoorsForAutoCAD
{
    internal class ValidationCheckController
    {
        /// <summary>
        /// Returns at once if a run is already in progress; otherwise the flag is set before any
        /// work and cleared by the early return for missing layers and by both finally blocks.
        /// </summary>
        public void RunChecks()
        {
            if (Active.ValidationErrors.IsRunInProgress)
                return;

            using (var quickTimer = new QuickTimer("Running checks"))
            {
                // The filter is registered before any work so Escape can cancel at any point; the
                // outer finally removes it and detaches the handler, even if the inner finally or
                // the early return already removed it.
                var messageFilter = new EscapeKeyMessageFilter();
                messageFilter.ProcessCanceled += Filter_ProcessCanceled;
                Application.AddMessageFilter(messageFilter);

                Active.ValidationErrors.IsRunInProgress = true;
                try
                {
                    Active.Editor.WriteMessage($"{Environment.NewLine}{string.Format(Strings.InitializingChecks, Strings.ApplicationName)}{Environment.NewLine}");
                    // Error mark reactors are unregistered for the run; nothing in this method
                    // registers them again.
                    ErrorMarkReactors.Instance.UnRegister();

                    // Every type in this assembly whose implemented interfaces include
                    // IValidationCheck becomes a check, run in DefinedTypes order; each must have
                    // a constructor taking a LayerConfiguration, since Activator.CreateInstance is
                    // called with one.
                    var allCheckTypes = typeof(IValidationCheck).GetTypeInfo().Assembly.DefinedTypes.Where(type => type.ImplementedInterfaces.Any(inter => inter == typeof(IValidationCheck))).ToList();

                    var layerConfiguration = LayerConfiguration.Load();
                    var featureLayerNames = ArcGISForAutoCADAPIFactory.Instance.GetDocumentFeatureLayerNames();

                    // The boundary layer is required and always tested, while the name and
                    // use-type layers are optional and tested only when set; the HashSet keeps a
                    // layer configured twice from being listed twice.
                    var invalidLayers = new HashSet<string>();
                    if (!featureLayerNames.Contains(layerConfiguration.UnitBoundaryLayer))
                    {
                        invalidLayers.Add(layerConfiguration.UnitBoundaryLayer);
                    }

                    if (!string.IsNullOrEmpty(layerConfiguration.UnitNameLayer) && !featureLayerNames.Contains(layerConfiguration.UnitNameLayer))
                    {
                        invalidLayers.Add(layerConfiguration.UnitNameLayer);
                    }

                    if (!string.IsNullOrEmpty(layerConfiguration.UnitUseTypeLayer) && !featureLayerNames.Contains(layerConfiguration.UnitUseTypeLayer))
                    {
                        invalidLayers.Add(layerConfiguration.UnitUseTypeLayer);
                    }

                    if (invalidLayers.Count > 0)
                    {
                        // The count picks the singular or plural message, e.g. missing boundary
                        // and name layers give a count of 2 and the plural text with both names
                        // joined by a comma.
                        MessageBox.Show(invalidLayers.Count == 1 ?
                            string.Format(Strings.Validation_InvalidLayer_Error, string.Join(",", invalidLayers)) :
                            string.Format(Strings.Validation_InvalidLayers_Error, string.Join(",", invalidLayers)),
                            string.Format(Strings.Validation_MissingLayers_Title, Strings.ApplicationName), MessageBoxButton.OK, MessageBoxImage.Error);
                        // This return comes before the inner try, so the flag and filter are reset
                        // here as well as by the outer finally.
                        Active.ValidationErrors.IsRunInProgress = false;
                        Application.RemoveMessageFilter(messageFilter);
                        return;
                    }

                    List<ErrorEntity> errorEntities = new List<ErrorEntity>();

                    // The return value records whether marks from an earlier run existed, so the
                    // cancel handler knows to show them again.
                    var errorsExisted = ErrorMarksManager.ToggleVisibility(true); //turn off existing errors
                    if (errorsExisted)
                        ExtensionMethods.UpdateScreen();

                    List<Tuple<string, long, long>> errorCounts = new List<Tuple<string, long, long>>();
                    List<Tuple<OIDWrapper, Curve>> curves = new List<Tuple<OIDWrapper, Curve>>();
                    // The meter total is 100 units per check type plus 200, for the curve
                    // collection and graph building steps; with 5 check types it is 700, and every
                    // type takes its 100 whether runnable or not.
                    using (var progressMeter = new Progress(string.Format(Strings.ChecksProgress_Text, Strings.ApplicationName), (allCheckTypes.Count * 100) + 200))
                    {
                        try
                        {
                            WindowUtilities.DoEvents(4);
                            using (var transaction = Active.Document.Database.TransactionManager.StartTransaction())
                            {
                                // The transaction exists to open the queried objects; it is
                                // committed in finally even when collection or cracking throws or
                                // is cancelled.
                                try
                                {
                                    progressMeter.StartOperation(100);
                                    curves = GetCurvesToProcess(EntityUtils.QueryEntities(layerConfiguration.UnitBoundaryLayer, EntityUtils.PolylineTypeQuery), transaction, progressMeter);
                                    progressMeter.StopOperation();
                                }
                                finally
                                {
                                    transaction.Commit();
                                }
                            }

                            var topologyGraph = new TopologyGraph();
                            using (var quickTopologyGraphCreatingTimer = new QuickTimer("Initializing topology graph"))
                            {
                                WindowUtilities.DoEvents(2);
                                ExtensionMethods.UpdateScreen();
                                progressMeter.StartOperation(100);
                                // Each curve becomes an edge between its start and end vertices,
                                // both tagged with the wrapper's Guid; a curve with no midpoint is
                                // left out of the graph but still reaches the checks through
                                // curves.
                                foreach (var edge in curves)
                                {
                                    Vertex startPoint = new Vertex(edge.Item1.Guid, edge.Item2.StartPoint);
                                    Vertex endPoint = new Vertex(edge.Item1.Guid, edge.Item2.EndPoint);
                                    var midPoint = edge.Item2.GetMidpoint();
                                    if (midPoint.HasValue)
                                    {
                                        topologyGraph.AddEdge(startPoint, endPoint, midPoint.Value, edge.Item1, edge.Item2.IsClosed());
                                    }
                                }
                                // Integer division: 250 curves step 2 units, and fewer than 100
                                // curves step none.
                                progressMeter.StepProgress(curves.Count / 100);
                                progressMeter.StopOperation();
                            }

                            foreach (var checkType in allCheckTypes)
                            {
                                progressMeter.StartOperation(100);
                                var check = Activator.CreateInstance(checkType, layerConfiguration) as IValidationCheck;
                                // A check that is not runnable is skipped; the skip messages below
                                // are chosen by which optional layer is blank in the
                                // configuration.
                                if (check.IsRunnable())
                                {
                                    Active.Editor.WriteMessage(string.Format(Strings.RunningCheck, Strings.ApplicationName, check.Name()) + Environment.NewLine);
                                    WindowUtilities.DoEvents(1);
                                    ValidationCheckResult checkResult = null;
                                    using (var quickCheckTimer = new QuickTimer(check.Name()))
                                        checkResult = check.RunCheck(curves, topologyGraph, progressMeter);

                                    errorEntities.AddRange(checkResult.ErrorEntities);

                                    // Errors are grouped by CheckName, so one check may report
                                    // under several names; e.g. 3 errors named A and 1 named B
                                    // from a check that processed 40 features give (A, 40, 3) and
                                    // (B, 40, 1).
                                    var errorsGroupedByCheck = checkResult.ErrorEntities.GroupBy(e => e.CheckName).ToList();
                                    if (errorsGroupedByCheck.Count > 0)
                                    {
                                        foreach (var error in errorsGroupedByCheck)
                                        {
                                            var tuple = new Tuple<string, long, long>(error.Key, checkResult.NumberOfFeaturesProcessed, error.Count());
                                            errorCounts.Add(tuple);                                            
                                        }
                                    }
                                }
                                else
                                {
                                    if (String.IsNullOrEmpty(layerConfiguration.UnitNameLayer))
                                    {
                                        Active.Editor.WriteMessage(string.Format(Strings.ValidationResults_UnitNameCheckSkipped, Strings.ApplicationName, Strings.UnitNameAnnotationCheckName) + Environment.NewLine);
                                    }

                                    if (String.IsNullOrEmpty(layerConfiguration.UnitUseTypeLayer))
                                    {
                                        Active.Editor.WriteMessage(string.Format(Strings.ValidationResults_UnitUseTypeCheckSkipped, Strings.ApplicationName, Strings.UnitUseTypeCheckName) + Environment.NewLine);
                                    }
                                    WindowUtilities.DoEvents(1);
                                }
                                progressMeter.StopOperation();
                            }

                            // Assigning the list replaces any earlier run's errors, and an empty
                            // list clears them; this is reached only after every check has run.
                            Active.ValidationErrors.Errors = errorEntities;

                            //show the results
                            Active.Document.SendCommand(CommandNames.ShowResultsCommandName, true, true);

                            if (errorEntities.Count > 0)
                            {
                                // Each summary passes application name, error count, feature count
                                // and check name, in that order, to ErrorsFound_Text.
                                errorCounts.ForEach(error => {
                                    Active.Editor.WriteMessage(Environment.NewLine + string.Format(Strings.ErrorsFound_Text, new object[] { Strings.ApplicationName, error.Item3, error.Item2, error.Item1 }));
                                });
                                Active.Editor.WriteMessage(Environment.NewLine);
                            }
                            else
                            {
                                progressMeter.StepProgress(1);
                                WindowUtilities.DoEvents(1);
                                using (var mgr = new ErrorMarksManager(new Extents2d()))
                                {

                                }
                                MessageBox.Show(Strings.NoErrorsFound_Text, string.Format(Strings.NoErrorsFound_Caption, Strings.ApplicationName));
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            errorCounts.ForEach(error => {
                                Active.Editor.WriteMessage(Environment.NewLine + string.Format(Strings.ErrorsFound_Text, new object[] { Strings.ApplicationName, error.Item3, error.Item2, error.Item1 }));
                            });
                            Active.Editor.WriteMessage(Environment.NewLine + string.Format(Strings.ChecksCanceled, Strings.ApplicationName));
                            if (errorsExisted)
                            {
                                ErrorMarksManager.ToggleVisibility(false);
                                ExtensionMethods.UpdateScreen();
                            }
                        }
                        finally
                        {
                            // Stopping the meter and removing the filter here means a later Escape
                            // no longer cancels anything during the outer cleanup.
                            progressMeter.Stop();
                            Application.RemoveMessageFilter(messageFilter);
                            foreach (var curve in curves)
                            {
                                var test = curve.Item2.IsNewObject;
                                // Only curves whose wrapper is marked IsInMemory are disposed; the
                                // rest are left as they are.
                                if (curve.Item1.IsInMemory)
                                {
                                    curve.Item2.Dispose();
                                }
                            }
                            Active.ValidationErrors.IsRunInProgress = false;
                        }
                    }
                }
                finally
                {
                    Application.RemoveMessageFilter(messageFilter);
                    Active.ValidationErrors.IsRunInProgress = false;
                    messageFilter.ProcessCanceled -= Filter_ProcessCanceled;
                }
            }
        }

        /// <summary>
        /// Opens each queried id in the given transaction, expands block references into their
        /// inner entities and keeps other Curve objects, wrapping each with its ObjectId string, id
        /// and layer; other object types are dropped. Lines whose start and end points are equal
        /// are skipped in both branches. The collected curves are then cracked at intersections,
        /// and the counts before and after cracking are printed.
        /// </summary>
        private static List<Tuple<OIDWrapper, Curve>> GetCurvesToProcess(List<ObjectId> objectIds, Transaction transaction, Progress meter)
        {
            using (var timer = new QuickTimer("Cracking shapes"))
            {
                WindowUtilities.DoEvents(2);
                List<Tuple<OIDWrapper, Curve>> tempPolylines = new List<Tuple<OIDWrapper, Curve>>();
                foreach (var id in objectIds)
                {
                    var dbObject = transaction.GetObjectAs<DBObject>(id);
                    if (dbObject != null)
                    {
                        if (dbObject is BlockReference)
                        {
                            var inners = EntityUtils.GetBlockReferenceInnerEntities(dbObject as BlockReference, transaction);
                            foreach (var inner in inners)
                            {
                                // Any non-Line inner curve is kept regardless of length; only a
                                // Line with matching end points is left out.
                                if (!(inner.Value is Line) || !(inner.Value as Line).StartPoint.ArePointsEqual((inner.Value as Line).EndPoint))
                                    tempPolylines.Add(new Tuple<OIDWrapper, Curve>(inner.Key, inner.Value));
                            }
                        }
                        else
                        {
                            var curve = dbObject as Curve;
                            if (curve != null)
                            {
                                if (!(curve is Line) || !(curve as Line).StartPoint.ArePointsEqual((curve as Line).EndPoint))
                                    tempPolylines.Add(new Tuple<OIDWrapper, Curve>(new OIDWrapper(curve.ObjectId.ToString(), curve.ObjectId, null, false, (dbObject as Entity).Layer), curve));
                            }
                        }
                    }
                }
                // The meter may be null here; 10 units are stepped for the collection phase before
                // the meter is passed to the cracking step.
                meter?.StepProgress(10);
                var curves = GeometryExtension.CrackCurvesAtIntersections(tempPolylines, meter);
                Active.Editor.WriteMessage(Environment.NewLine + string.Format(Strings.ValidationResults_NumberOfCrackedShapes, Strings.ApplicationName, tempPolylines.Count.ToString(), curves.Count().ToString()) + Environment.NewLine);
                WindowUtilities.DoEvents(20);
                ExtensionMethods.UpdateScreen();
                return curves;
            }
        }

        /// <summary>
        /// The exception is thrown inside the filter callback, so it surfaces from whichever call
        /// in RunChecks was dispatching messages when Escape arrived; inside the progress-meter try
        /// it reaches the cancel handler, and earlier it passes only through the outer finally.
        /// </summary>
        private void Filter_ProcessCanceled()
        {
            throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Checks each message before dispatch; an Escape key-down raises ProcessCanceled and returns
    /// true so the key is not dispatched further, and every other message passes through unchanged.
    /// </summary>
    public class EscapeKeyMessageFilter : IMessageFilter
    {
        public const int WM_KEYDOWN = 0x0100;

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == WM_KEYDOWN)
            {
                // For WM_KEYDOWN, WParam carries the virtual key code; masking with Keys.KeyCode
                // keeps only the key code bits.
                Keys key = (Keys)(int)m.WParam & Keys.KeyCode;
                if (m.Msg == WM_KEYDOWN && key == Keys.Escape)
                {
                    OnProcessCanceled();
                    return true;
                }
            }
            return false;
        }

        public event NotifyCanceled ProcessCanceled;

        protected virtual void OnProcessCanceled()
        {
            // With no subscriber nothing is raised, yet the Escape message is still swallowed
            // because PreFilterMessage returns true.
            ProcessCanceled?.Invoke();
        }
    }

    public delegate void NotifyCanceled();
}
