/*
 * Exposes web feature layer operations to AutoLISP as registered LISP functions, each taking a
 * ResultBuffer of arguments and answering with a ResultBuffer that holds T, a value list or a LISP
 * error. Most functions find their layer through GetWebFeatureLayer, which reads a name from the
 * first argument and looks it up in the active map. Functions that need the feature service first
 * call ConnectWebFeatureLayer, which fails without a network. Service calls are asynchronous, so
 * they are run with Task.Run and blocked on with Result, and the LISP caller gets a synchronous
 * answer. Drawing changes run inside AutoCAD transactions, some with undo recording switched off,
 * and exceptions are turned into LISP errors in each function's catch block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.FeatureLayer.Tracker;
using ArcGISForAutoCAD.Services;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ArcGISForCad.Common;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Domains;
using ArcGISForCad.Features;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.FeatureDataset.Model;
using Exception = System.Exception;

// ReSharper disable once CheckNamespace
namespace ArcGISForAutoCAD.FeatureLayer.WebFeatureLayer
{
  /// <summary>
  /// Has no fields; every call reads the session, document and map through Active when it runs, so
  /// each function acts on whichever drawing is active when LISP invokes it.
  /// </summary>
  internal static class WebFeatureLayerLspCommands
  {
    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_add")]
    public static object WebFeatureLayerAdd(ResultBuffer arguments)
    {
      // Expects one text argument holding a service URL, plus optional keyed values
      // DEFINITIONEXPRESSION and BRANCH, and answers T once the created layers have been handed to
      // the document.
      try
      {
        // The argument checks below are given this same buffer, so a failed check can return it
        // directly as the LISP result.
        var resultBuffer = new ResultBuffer();

        if (arguments == null)
          return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);

        // Checked before the arguments are parsed, so a caller without a network gets this error
        // even when the URL is malformed.
        if (!Active.Session.NetworkAvailable)
          return resultBuffer.AddLispErr(Strings.Command_RequiresNetworkConnection);

        if (!arguments.HasValidArgumentCount(1, resultBuffer))
          return resultBuffer;

        if (!arguments.HasValidTextArgument(0, resultBuffer))
          return resultBuffer;

        var argument = arguments.GetArgAt(0).Value;
        var url = argument.ToString();

        // A URL that VerifyUrl rejects stops the call before any service request is made.
        if (!CommandHelper.VerifyUrl(url))
          return resultBuffer.AddLispErr(Strings.Error_InvalidUrl);

        var dictionary = arguments.ToDictionary();
        // A missing key becomes an empty string through the null-coalescing operator, so an absent
        // key and an empty value take the same path: CreateFeatureLayers leaves definition
        // expressions alone when the text is blank, and the branch loop below is skipped.
        var expression = dictionary.CheckKeyAndGetValue<string>("DEFINITIONEXPRESSION") ?? string.Empty;
        var fl = dictionary.CheckKeyAndGetValue<string>("BRANCH") ?? string.Empty;

        // Task.Run moves the asynchronous service request off the calling thread, and Result
        // blocks until the layers arrive; a failure inside comes out as an AggregateException,
        // which the outer catch turns into a LISP error.
        var task = Task.Run(() => CreateFeatureLayers(url, Active.AfaDoc.DomainCollection, Active.AfaDoc.FeatureLayerPropertyTemplateCollection, expression));
        var layerCollection = task.Result;

        // CreateFeatureLayers returns null when the URL yields no layers of any kind.
        if (layerCollection == null)
          return resultBuffer.AddLispErr(Strings.Command_ErrorGeneric);

        if (!string.IsNullOrWhiteSpace(fl))
        {
          // The collection is built from OfType<AfcWebFeatureLayer> in CreateFeatureLayers, so
          // each element is a web feature layer and this cast holds.
          foreach (var afcLayer in layerCollection)
          {
            ((AfcWebFeatureLayer)afcLayer).BranchName = fl;
          }
        }

        // The returned awaitable is not waited on, so control moves on to the credential update
        // and the T result without waiting for the layers to finish being added.
        Active.AfaDoc.AddWebFeatureLayers(layerCollection).ConfigureAwait(true);

        ArcGISForCad.App.AfcSession.PortalManager.UpdatePortalCredentialsFromCacheAsync();

        return resultBuffer.AddLispT();
      }
      catch (Exception lispException)
      {
        // Any exception, including one thrown by the blocked task, ends as a LISP error carrying
        // the exception's message.
        var resultBuffer = new ResultBuffer();
        return resultBuffer.AddLispErr(lispException.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_commit")]
    [LispFunction("esri_featureservice_commit")]
    public static object WebFeatureLayerCommitEdits(ResultBuffer argument)
    {
      // Pushes the pending local edits of one layer to the service in a fixed order: deletions,
      // then additions, then modifications. Counts taken before the sync are compared with the
      // counts actually synchronized, and any mismatch is treated as a failed commit.
      try
      {
        if (argument == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        // Returns null when the first argument is missing, is not text, is blank or names no web
        // feature layer in the map.
        var featureLayer = GetWebFeatureLayer(argument);

        if (featureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);

        var doc = Active.AfaDoc;

        // Synchronizing rewrites drawing entities, so a read-only drawing is refused before any
        // connection is made.
        if (doc.AcadDocument.IsReadOnly)
          return new ResultBuffer().AddLispErr(Strings.Command_DrawingReadOnly);

        // rb gathers error output and is returned only on failure paths; a fully successful commit
        // returns a fresh buffer holding true.
        var rb = new ResultBuffer();
        // Set only when an exception is caught, and it decides the final return value.
        var exceptionFound = false;

        // Filled by the Synchronize calls with per-feature failures, which are written into rb
        // when the counts do not match.
        var errors = new List<WebFeatureErrorRecord>();

        if (!ConnectWebFeatureLayer(featureLayer))
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_NoConnectedLayersFound);

#pragma warning disable AUTODESK_EARLY_ACADEMIC_RELEASE
        // The lock covers both the sync transaction and the redraw that follows it, so both steps
        // work on the drawing under one lock.
        using (doc.AcadDocument.LockDocument())
        {
          // Declared outside the transaction so the redraw step after it can tell whether
          // synchronizing failed.
          var commitErrorsFound = false;

          using (var tr = doc.AcadDocument.Database.TransactionManager.StartTransaction())
          {
            try
            {
              // set the database undo to off instead of autodesk undo so that 
              // we can continue to use PendingTransaction commit
              doc.AcadDocument.Database.DisableUndoRecording(true);
              // Runs before the pending counts are taken, so whatever it changes is counted as
              // pending work.
              featureLayer.UpdateFeaturesFromLabels(doc, tr);
              // These three counts are the expected totals that the synchronized counts are
              // checked against.
              var pendingAdditionCounts = featureLayer.PendingAdditionCounts(doc, tr);
              var pendingDeletionCount = featureLayer.PendingDeletionCount(doc, tr);
              var pendingUpdateCount = featureLayer.PendingUpdateCount(doc, tr);

              var synchronizedDeletedCount = featureLayer.SynchronizeDeletedFeatures(doc, errors, tr);
              var synchronizedInsertedItems = featureLayer.SynchronizeNewFeatures(doc, errors, tr);

              // Newly inserted items are appended to the layer's tracking layer so the new records
              // stay linked to their features once the commit ends.
              var trackingLayer = doc.AfaTrackingLayerManager.GetTrackingLayer(featureLayer);
              var synchronizedInsertedCount = synchronizedInsertedItems.Count;

              trackingLayer.AppendToAutoTrackedFeatureRecords(synchronizedInsertedItems);

              // Defaults to the pending count, so when additions fall short the update pass is
              // skipped without adding its own mismatch; the addition mismatch already marks the
              // commit as failed. Example: 3 pending additions with 2 inserted skips
              // SynchronizeModifiedFeatures, and the 3 versus 2 test reports the error.
              var synchronizedModifiedCount = pendingUpdateCount;

              if (synchronizedInsertedCount == pendingAdditionCounts)
                synchronizedModifiedCount = featureLayer.SynchronizeModifiedFeatures(doc, errors, tr);

              // Any single mismatch fails the whole commit. Example: 5 pending deletions with 4
              // deleted sets this to true even when every addition and update matched.
              commitErrorsFound = pendingAdditionCounts != synchronizedInsertedCount ||
                                  pendingDeletionCount != synchronizedDeletedCount ||
                                  pendingUpdateCount != synchronizedModifiedCount;

              // id commit errors found .. add error return data, then get out of transaction
              if (commitErrorsFound)
              {
                // The upload has generated some issues we need to communikaye with the user
                rb.AddLispErr(Strings.LispError_GenericError);

                // add error features to output in order to facilitate correcting the problem in the calling command
                foreach (var error in errors)
                {
                  // Each error record follows the error marker as its own string entry, so the
                  // caller can read off which features failed.
                  rb.AddDxfString((error.ToString()));
                }

                // Returning from inside the using blocks still runs the finally below, so the
                // transaction is committed and undo recording restored before the lock is
                // released; the redraw step is skipped.
                return rb;
              }
            }
            catch (Exception ex)
            {
              // Setting both flags skips the redraw and makes the function return rb with this
              // message.
              exceptionFound = true;
              commitErrorsFound = true;
              rb.AddLispErr(ex.Message);
            }
            finally
            {
              // Committed on every path, including mismatches and exceptions, so whatever the sync
              // wrote into the drawing before stopping is kept.
              tr.Commit();
              // Undo recording is switched back on only after the commit, on every path out of the
              // transaction.
              doc.AcadDocument.Database.DisableUndoRecording(false);
            }
          }

          try
          {
            // Only a commit with all counts matched rebuilds the layer's drawing: its entities are
            // removed and then drawn again.
            if (!commitErrorsFound)
            {
              featureLayer.RemoveFromDatabase(doc);
              featureLayer.DrawIntoDatabase(doc);
            }
          }
          catch (Exception ex)
          {
            // A failure here reaches the caller as an error even though the service side has
            // already been synchronized and the transaction committed.
            exceptionFound = true;
            rb.AddLispErr(ex.Message);
          }
        }

        // The returned ResultBuffer is used by the calling attribute table.
        // It uses the residual features in the ResultBuffer to resync the Datagrid.  
        // The presence of this buffer is an indication that something has gone wrong during the update,
        // and the attribute table needs to resync
        return exceptionFound ? rb : new ResultBuffer().AddReturnBool(true);
#pragma warning restore AUTODESK_EARLY_ACADEMIC_RELEASE
      }
      catch (Exception ex)
      {
        // Catches failures outside the transaction block, such as layer lookup or connection
        // errors.
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_featureservice_discardedits")]
    [LispFunction("esri_webFeatureLayer_discardedits")]
    public static object WebFeatureLayerDiscardEdits(ResultBuffer argument)
    {
      // Connects first and then hands the single layer to the feature layer service to discard its
      // pending edits; returns T when no exception is raised.
      try
      {
        if (argument == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var featureLayer = GetWebFeatureLayer(argument);

        if (featureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_WebFeatureLayerNotFound);

        if (!ConnectWebFeatureLayer(featureLayer))
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_NoConnectedLayersFound);

        AfaFeatureLayerService.Instance.DiscardEdits(Active.AfaDoc,
          new List<AfcWebFeatureLayer> { featureLayer });

        return new ResultBuffer().AddLispT();
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_editcounts")]
    public static object WebFeatureLayerEditCounts(ResultBuffer argument)
    {
      // Answers with three dotted pairs, Additions, Deletions and Modified, each paired with a
      // count taken from the service's synchronization changes for this layer.
      try
      {
        if (argument == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var featureLayer = GetWebFeatureLayer(argument);

        if (featureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);

        // One layer goes in, so exactly one change record is expected back.
        var flcArray = AfaFeatureLayerService.GetFeatureLayerSynchronizationChanges(Active.AfaDoc, new List<AfcWebFeatureLayer> { featureLayer });

        // A null result or a count other than one is reported as a generic error, not a partial
        // answer.
        if (flcArray == null || flcArray.Length != 1)
          return new ResultBuffer().AddLispErr(Strings.LispError_GenericError);

        var resultBuffer = new ResultBuffer();

        resultBuffer.AddDottedPair(new TypedValue(5005, "Additions"), new TypedValue(5010, flcArray[0].Additions));
        resultBuffer.AddDottedPair(new TypedValue(5005, "Deletions"), new TypedValue(5010, flcArray[0].Deletions));
        // The Modified label carries the record's Updates count.
        resultBuffer.AddDottedPair(new TypedValue(5005, "Modified"), new TypedValue(5010, flcArray[0].Updates));

        return resultBuffer;
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_extract")]
    public static object WebFeatureLayerExtract(ResultBuffer arguments)
    {
      // Only the extraction is wrapped in try/catch, so an exception before it reaches the LISP
      // caller as an unhandled .NET error.
      var doc = Active.AfaDoc;

      // With no active drawing the function returns nil rather than an error; Active.AfaDoc has
      // already been read before this check.
      if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
        return null;

      if (arguments == null)
        return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

      var featureLayer = GetWebFeatureLayer(arguments);

      if (featureLayer == null)
        return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);

      // Undo is off while the layer is extracted, so the extraction cannot be undone step by step;
      // it is turned back on when the transaction finishes, whether or not it succeeded.
      doc.AcadDocument.Database.DisableUndoRecording(true);
      try
      {
        using (var tr = doc.AcadDocument.Database.TransactionManager.StartTransaction())
        {
          // If extraction throws, the transaction is disposed without being committed and its
          // changes are discarded.
          doc.ExtractWebFeatureLayer(featureLayer, tr);
          tr.Commit();
        }
      }
      catch (Exception ex)
      {
        // The finally block still switches undo recording back on before this error reaches the
        // caller.
        return new ResultBuffer().AddLispErr(ex.Message);
      }
      finally
      {
        doc.AcadDocument.Database.DisableUndoRecording(false);
      }
      // Reached only after a committed extraction, so a failed extraction leaves the drawing's
      // modified state as it was.
      doc.MarkAsModified();

      return new ResultBuffer().AddLispT();
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_get")]
    [LispFunction("esri_featureservice_get")]
    public static object WebFeatureLayerGet(ResultBuffer argument)
    {
      // Returns a property list for the layer, or for a sublayer chosen either by a second text
      // argument or by a keyed Subtype value; when both are given, the keyed Subtype wins.
      try
      {
        // With no active drawing the result is nil.
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
          return null;

        if (argument == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var webFeatureLayer = GetWebFeatureLayer(argument);

        if (webFeatureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);

        // Null when the second argument is missing, is not LISP text, is blank, or names no
        // subtype layer of this layer.
        var subLayer = GetWebSubtypeLayerFromSecondArgument(argument, webFeatureLayer);

        var keys = argument.ToDictionary();

        if (!keys.ContainsKey("Subtype"))
          return subLayer != null ? subLayer.ToResultBuffer() : webFeatureLayer.ToResultBuffer();

        var subName = Convert.ToString(keys["Subtype"]);
        // The keyed name replaces any sublayer found from the second argument, and a name that is
        // not a subtype layer gives SublayerNotFound.
        subLayer = webFeatureLayer.GetSubLayer(subName) as AfcWebSubtypeLayer;
        return subLayer == null ? new ResultBuffer().AddLispErr(Strings.FeatureLayerCommand_SublayerNotFound) : subLayer.ToResultBuffer();
      }
      catch (Exception ex)
      {
        return new ResultBuffer().AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_hasedits")]
    public static object WebFeatureLayerHasEdits(ResultBuffer argument)
    {
      // Answers T when the layer has any pending local addition, update or deletion. Example: 0
      // additions, 2 updates and 0 deletions sum to 2, so the result is true.
      try
      {
        if (argument == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var featureLayer = GetWebFeatureLayer(argument);

        if (featureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);

        // Uses the same synchronization change record as the edit counts function, summed into one
        // number.
        var changeCount = WebFeatureLayerChangeCount(featureLayer);

        return new ResultBuffer().AddReturnBool(changeCount > 0);
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_haswebupdates")]
    public static object WebFeatureLayerHasWebUpdates(ResultBuffer argument)
    {
      // Answers an integer: -1 when web changes cannot be judged, 1 when the server differs from
      // the local copy, and 0 when neither the timestamp nor the feature comparison shows a
      // change.
      try
      {
        var resultBuffer = new ResultBuffer();

        if (argument == null)
          return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var webFeatureLayer = GetWebFeatureLayer(argument);

        if (webFeatureLayer == null)
          return resultBuffer.AddLispErr(Strings.LispError_WebFeatureLayerNotFound);

        // checking for web updates should only be run in live edit mode, so get out quickly otherwise
        if (webFeatureLayer.EditTrackingInfo.EditTrackingCapability != EditTrackingCapabilities.SupportsLiveEditTracking)
        {
          // Layers without live edit tracking answer -1 before any connection is tried, so this
          // path works offline.
          return resultBuffer.AddLispInt(-1);
        }

        if (!ConnectWebFeatureLayer(webFeatureLayer))
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_NoConnectedLayersFound);

        // if the tracking info is not set .. there is no assurance that we can detect web changes
        var lastEditedTime = webFeatureLayer.EditTrackingInfo.LastEditTime;
        // A zero or negative stored timestamp means there is no reference point to compare with.
        if (lastEditedTime <= 0)
        {
          return resultBuffer.AddLispInt(-1);
        }

        // The server's edit time is queried with the layer's own definition expression, so it
        // reflects the features this layer draws.
        var webLazerEditTime = webFeatureLayer.GetLastEditTime(Active.AfaDoc,webFeatureLayer.DefinitionExpression);

        // if the timestamps are not the same .. all bets are off, we have changes to deal with
        if (webLazerEditTime > 0 && webLazerEditTime != lastEditedTime)
        {
          // Only a positive server time that differs counts as a change. Example: stored 1000 and
          // server 1200 gives 1, while a server time of 0 or 1000 moves on to the feature
          // comparison.
          return resultBuffer.AddLispInt(1);
        }

        // check to see if the features are still the same.  It is risky to rely on a timestamp
        var doc = Active.AfaDoc;

        // The transaction is never committed, so disposing it aborts it and anything done inside
        // is discarded.
        using (var tr = doc.AcadDocument.Database.TransactionManager.StartTransaction())
        {
          // Feature differences give 1 even when the timestamps agree.
          if (!webFeatureLayer.HasSameFeaturesOnServer(doc, tr))
            return resultBuffer.AddLispInt(1);
        }

        return resultBuffer.AddLispInt(0);
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_importSchema")]
    public static object WebFeatureLayerImportSchema(ResultBuffer arguments)
    {
      // Imports schema rather than adding layers, and accepts several comma-separated URLs in one
      // text argument; each URL is fetched and imported in turn.
      try
      {
        var resultBuffer = new ResultBuffer();

        if (arguments == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        if (!Active.Session.NetworkAvailable)
          return resultBuffer.AddLispErr(Strings.Command_RequiresNetworkConnection);

        // The one-argument rule applies to the whole comma-separated string, not to each URL.
        if (!arguments.HasValidArgumentCount(1, resultBuffer))
          return resultBuffer;

        if (!arguments.HasValidTextArgument(0, resultBuffer))
          return resultBuffer;

        var argument = arguments.GetArgAt(0);

        // Several URLs may be passed as one comma-separated string; an invalid URL, or one that
        // yields no layers, stops the loop with an error, after earlier URLs have already been
        // imported.
        var urls = argument.Value.ToString().Split(',');

        foreach (var url in urls)
        {
          // The pieces from Split are not trimmed, so any spaces after a comma are part of the URL
          // that VerifyUrl checks.
          if (!CommandHelper.VerifyUrl(url))
            return resultBuffer.AddLispErr(Strings.Error_InvalidUrl);
          // No definition expression is passed, so the created layers keep the expressions they
          // came with.
          var task = Task.Run(() => CreateFeatureLayers(url, Active.AfaDoc.DomainCollection, Active.AfaDoc.FeatureLayerPropertyTemplateCollection));
          var layerCollection = task.Result;

          if (layerCollection == null)
            return resultBuffer.AddLispErr(Strings.Command_ErrorGeneric);

          // The import is not waited on, so the loop moves to the next URL as soon as the import
          // has been started.
          Active.AfaDoc.ImportSchemaFromWebFeatureLayers(layerCollection).ConfigureAwait(true);
        }

        return resultBuffer.AddLispT();
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_names")]
    [LispFunction("esri_featureservice_names")]
    public static object WebFeatureLayerNamesFunction(ResultBuffer rb)
    {
      // Answers a LISP list with one entry for each web feature layer in the active map; an empty
      // map gives an error rather than an empty list.
      try
      {
        if (!Active.Map.WebFeatureLayers.Any())
          return new ResultBuffer().AddLispErr(Strings.LispError_NoWebFeatureLayers);

        var resultBuffer = new ResultBuffer();

        resultBuffer.AddLispListBegin();
        foreach (var widestLinesDensified in Active.Map.WebFeatureLayers)
        {
          // Each layer adds its Handle value as a text-typed element inside the list opened above.
          resultBuffer.Add(new TypedValue(5005, widestLinesDensified.Handle));
        }

        return resultBuffer.AddLispListEnd();
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webfeaturelayer_pausetracking")]
    public static object WebFeatureLayerPauseTracking(ResultBuffer rb)
    {
      // Pauses edit tracking on the layer's tracking layer; no connection or network is needed.
      try
      {
        if (rb == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var webFeatureLayer = GetWebFeatureLayer(rb);

        if (webFeatureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_WebFeatureLayerNotFound);

        Active.AfaDoc.AfaTrackingLayerManager.GetTrackingLayer(webFeatureLayer).PauseTracking();

        return new ResultBuffer().AddLispT();
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_remove")]
    [LispFunction("esri_featureservice_remove")]
    public static object WebFeatureLayerRemove(ResultBuffer argument)
    {
      // Removes one layer through the feature layer service and answers T; this function does not
      // connect the layer before removing it.
      try
      {
        if (argument == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var featureLayer = GetWebFeatureLayer(argument);

        if (featureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_WebFeatureLayerNotFound);

        AfaFeatureLayerService.Instance.RemoveFeatureLayer(Active.AfaDoc,
          new List<AfcWebFeatureLayer> { featureLayer }, false);

        return new ResultBuffer().AddLispT();
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webfeaturelayer_restoretracking")]
    public static object WebFeatureLayerRestoreTracking(ResultBuffer rb)
    {
      // Restores edit tracking on the layer's tracking layer, the counterpart of the pause
      // function, again without any connection.
      try
      {
        if (rb == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var webFeatureLayer = GetWebFeatureLayer(rb);

        if (webFeatureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_WebFeatureLayerNotFound);

        Active.AfaDoc.AfaTrackingLayerManager.GetTrackingLayer(webFeatureLayer).RestoreTracking();

        return new ResultBuffer().AddLispT();
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_set")]
    [LispFunction("esri_featureservice_set")]
    public static object WebFeatureLayerSet(ResultBuffer argument)
    {
      // Applies keyed property changes to a layer, or to a sublayer named in the second argument.
      // Keys are handled in a fixed order and each may stop the call with an error, leaving the
      // keys before it already applied. Example: a successful EditMode change followed by a blank
      // DefaultSymbolName returns an error, but the lock state has already changed.
      try
      {
        if (argument == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        // don't do anything if there is no active document
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_GenericError);

        // The layer must exist before any key is read.
        var featureLayer = GetWebFeatureLayer(argument);
        if (featureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);

        // Null when the second argument is not a LISP text name of a subtype layer; key-only calls
        // fall here.
        var subWebFeatureLayer = GetWebSubtypeLayerFromSecondArgument(argument, featureLayer);
        // A non-empty second argument that does not name a sublayer is an error here, whereas the
        // get function falls back to the parent layer; a list (the keyed values) or none is no name.
        if (subWebFeatureLayer == null && !string.IsNullOrEmpty(argument.GetStringArgAt(1)))
          return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommand_SublayerNotFound);

        var doc = Active.AfaDoc;
        var keys = argument.ToDictionary();
        var definitionExpression = keys.CheckKeyAndGetValue<string>("DEFINITIONEXPRESSION");

        // subtype def is accomplished in calling command because of the complex tokenization of def expression
        if (!string.IsNullOrWhiteSpace(definitionExpression) && subWebFeatureLayer == null)
        {
          // Only the parent layer takes an expression here; a DEFINITIONQUERY key handled further
          // down is applied later, so when both keys are given the DEFINITIONQUERY value is the
          // one kept.
          featureLayer.DefinitionExpression = definitionExpression;
        }

        // schema is the target for symbol, CAD layer and template changes: the parent layer by
        // default, the sublayer when one was named.
        var schema = (IFeatureSchema)featureLayer;

        if (subWebFeatureLayer != null)
          schema = subWebFeatureLayer;

        // lock the feature layer before we make edits, otherwise the edit cursors aren't allowed to move
        // to the required position, and we can't set feature attributes to the new geometry value
        if (keys.ContainsKey("EditMode") && subWebFeatureLayer == null)
        {
          // EditMode true means editable, so it maps to unlocked; EditMode false asks for a lock.
          var setLock = !Convert.ToBoolean(keys["EditMode"]);
          
          // Nothing is done when the layer is already in the requested state, so no transaction is
          // opened.
          if (setLock != featureLayer.IsLocked)
          {
            // Unlocking for editing needs a service that supports editing; locking has no such
            // check.
            if (!setLock && !featureLayer.ServiceSupportsEditing)
            {
              return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommand_EditingNotSupported);
            }

            using (var tr = doc.AcadDocument.Database.TransactionManager.StartTransaction())
            {
              // Locking is refused while edits are pending, checked in the same transaction that
              // would apply the lock.
              if (setLock && featureLayer.PendingEditCount(doc, tr) != 0)
              {
                return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommand_LockedPendingEdits);
              }

              // The early return above disposes the transaction without committing it, so a
              // refused lock leaves no changes.
              featureLayer.SetLocked(setLock, doc, tr);
              tr.Commit();
            }
          }
        }

        // set versioning flag next, because it determines the type of traKcing maintained for the layer.

        if (keys.ContainsKey("BRANCH"))
        {
          // Any pending addition, update or deletion blocks a BRANCH change; the branch is set on
          // the parent layer even when a sublayer was named.
          if (WebFeatureLayerChangeCount(featureLayer) > 0)
            return new ResultBuffer().AddLispErr(Strings.FeatureLayer_HasPendingEdits);

          featureLayer.BranchName = keys["BRANCH"]?.ToString();
        }

        if (keys.ContainsKey("DefaultSymbolName"))
        {
          var blockName = Convert.ToString(keys["DefaultSymbolName"]);

          // A blank block name is rejected, so this key cannot clear the symbol's block.
          if (string.IsNullOrWhiteSpace(blockName))
            return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommand_EmptyBlockName);

          // Writes the same property as the DESCRIPTION key below; when both keys are given,
          // DESCRIPTION is applied later and its value is the one kept.
          schema.Symbol.SymbolDescriptor = blockName;
        }

        // setting the CAD layer accomplishes two things
        //      1.  updates the SCHEMA layer AND the TRACKING layer
        //      2.  Renames the cad layer
        if (keys.ContainsKey("CADLAYER"))
        {
          // insure the Cad layer being use doesn't already have a GIS association
          // Not doing this check causes errors when the user sets an association for a cad layer that
          // is already association with another GIS layer
          //      CSTFALL-6129 – Receive an error that cannot assume by reference when I change
          //      association for a feature layer to another CAD layer already associated with
          //      another feature layer in the drop down.
          var missingGisLayer = !AfaFeatureLayerService.ValidateEntities(
            new List<AfcWebFeatureLayer> { featureLayer },
            FeatureSelectionUtilities.EntitySelectionCriteria.ProxyObjectsPresent).Any();

          // True when ValidateEntities returns no entries for this layer under the
          // ProxyObjectsPresent criterion, and then the CAD layer is left unchanged.
          if (missingGisLayer)
            return new ResultBuffer().AddLispErr(Strings.LispError_ProxyPresentError);

          var cadLayerName = keys["CADLAYER"]?.ToString();

          // The parent layer is passed as owner only when the target is a sublayer; for the parent
          // itself the owner is null.
          AfcWebFeatureLayer cadLayerOwner = (subWebFeatureLayer == null) ? null : featureLayer;

          // The layer's lock state goes along, and a false result stops the call with an error.
          var success =
            doc.AfaTrackingLayerManager.SetCadLayerForFeatureSchema(schema, cadLayerName, featureLayer.IsLocked, cadLayerOwner);

          if (!success)
            return new ResultBuffer().AddLispErr(Strings.LispError_UnableToSetCadLayer);
        }

        // Convert.ToString turns a null value into an empty string, so a key with a nil value sets
        // an empty expression rather than leaving the old one.
        if (keys.ContainsKey("DEFINITIONQUERY") && subWebFeatureLayer == null)
        {
          featureLayer.DefinitionExpression = Convert.ToString(keys["DEFINITIONQUERY"]);
        }

        if (keys.ContainsKey("DESCRIPTION"))
        {
          // Unlike DefaultSymbolName, an empty value is allowed here and stored as it is.
          schema.Symbol.SymbolDescriptor = Convert.ToString(keys["DESCRIPTION"]);
        }

        if (keys.ContainsKey("TYPE"))
        {
          var symbolType = Convert.ToString(keys["TYPE"]);

          // Block Reference and INSERT, in any letter case, both select the Insert symbol type,
          // but only when a block name is present either in DESCRIPTION or already on the symbol;
          // without one the type is left as it was, and no error is returned.
          if (string.Equals(symbolType, "Block Reference", StringComparison.InvariantCultureIgnoreCase)
              || string.Equals(symbolType, "INSERT", StringComparison.InvariantCultureIgnoreCase))
          {
            if ((keys.ContainsKey("DESCRIPTION") &&
                 !string.IsNullOrWhiteSpace(Convert.ToString(keys["DESCRIPTION"]))) ||
                !string.IsNullOrWhiteSpace(schema.Symbol.SymbolDescriptor))
            {
              schema.Symbol.SymbolType = AfaPointSymbolTypeEnum.Insert.DisplayName;
            }
          }
          else if (string.Equals(symbolType, "AECC_COGO_POINT", StringComparison.InvariantCultureIgnoreCase) ||
                   string.Equals(symbolType, "COGO Point", StringComparison.InvariantCultureIgnoreCase))
          {
            // Both spellings of the COGO point type select the CogoPoint type.
            schema.Symbol.SymbolType = AfaPointSymbolTypeEnum.CogoPoint.DisplayName;
          }
          else
          {
            // Any other value is stored as given, with no check against known types.
            schema.Symbol.SymbolType = symbolType;
          }
        }

        if (keys.ContainsKey("SUBLAYER_FIELD"))
        {
          // the owner of the colunmn has to be the primary Fature Layer
          if (subWebFeatureLayer != null)
          {
            // The type field belongs to the parent layer, so it cannot be set through a sublayer.
            return new ResultBuffer().AddLispErr(Strings.LispError_UnableToSetTypeFieldOnSublayer);
          }

          InsensitiveComparisonString newSublayerFieldName = keys["SUBLAYER_FIELD"]?.ToString();

          // An empty value clears the type field instead of looking for a field.
          if ((string)newSublayerFieldName == string.Empty)
          {
            if (!featureLayer.ClearTypeField(doc))
              return new ResultBuffer().AddLispErr(Strings.LispError_UnableToClearTypeField);
          }
          else
          {
            // The field must already exist on the parent layer; there is no fallback to a default
            // field.
            var newSublayerField = featureLayer.Fields.FirstOrDefault(x => x.FieldName.Equals((string)newSublayerFieldName));
            if (newSublayerField == null)
              return new ResultBuffer().AddLispErr(Strings.LispError_FieldNotFound);

            if (!featureLayer.SetTypeField(newSublayerField, doc))
              return new ResultBuffer().AddLispErr(Strings.LispError_UnableToSetTypeField);
          }
        }

        if (keys.ContainsKey("SAVEASTEMPLATE"))
        {
          // The template is built from all the keyed values and named after the target's schema,
          // and the collection it goes into is the one Add and ImportSchema pass to
          // CreateFeatureLayers.
          var template = keys.ToAfcFeatureLayerPropertyTemplate(schema.Name, schema.GeometryType);
          doc.FeatureLayerPropertyTemplateCollection.AddOrReplace(template);
        }

        return new ResultBuffer().AddLispT();
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    [LispFunction("esri_testResetTypeField")]
    public static object WebFeatureLayerResetSubtype(ResultBuffer argument)
    {
      // Resets the type field of the named layer and answers T, or a generic error when the reset
      // reports failure; a null argument reaches GetWebFeatureLayer, which returns null, so it
      // ends as FeatureLayerNotFound.
      try
      {
        var featureLayer = GetWebFeatureLayer(argument);

        if (featureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);

        if (!featureLayer.ResetTypeField(Active.AfaDoc))
          return new ResultBuffer().AddLispErr(Strings.LispError_GenericError);

        return new ResultBuffer().AddLispT();
      }

      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_setModified")]
    public static object WebFeatureLayerSetFeatureModified(ResultBuffer argument)
    {
      // Needs at least three arguments: the layer name, an entity ObjectId and a flag.
      var resultBuffer = new ResultBuffer();
      try
      {
        if (argument == null || argument.GetCount() < 3)
        {
          return resultBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
        }

        var featureLayer = GetWebFeatureLayer(argument);
        if (featureLayer == null)
        {
          return resultBuffer.AddLispErr(Strings.LispError_WebFeatureLayerNotFound);
        }

        var arg = argument.GetArgAt(1).Value;
        ObjectId featureId;

        // Only a real ObjectId is accepted; any other value, such as a handle string, is rejected
        // before the layer's tracking is looked at.
        if (arg is ObjectId)
        {
          featureId = (ObjectId)arg;
        }
        else
        {
          return resultBuffer.AddLispErr(Strings.LispError_InvalidObjectId);
        }

        if (!featureId.IsGood())
        {
          return resultBuffer.AddLispErr(Strings.LispError_InvalidObjectId);
        }

        // T selects modified; any other third argument, such as nil, selects unmodified.
        var setIsModified = argument.GetArgAt(2).TypeCode == (int)LispDataType.T_atom;

        // get tracking layer for feature layer
        var trackingLayer = Active.AfaDoc?.AfaTrackingLayerManager?.GetFeatureTrackingLayer(featureLayer);
        // Null when there is no document, no tracking manager or no feature tracking layer for
        // this layer, thanks to the null-conditional chain above.
        if (trackingLayer == null)
        {
          return resultBuffer.AddLispErr(Strings.LispError_FeatureLayerNotFound);
        }

        // required by SetModifiedId
        if (!trackingLayer.ContainsId(featureId))
        {
          return resultBuffer.AddLispErr(Strings.LispError_FeatureNotFound);
        }

        // The flag chooses between tagging the entity as modified and tagging it as unmodified on
        // the tracking layer.
        if (setIsModified)
        {
          trackingLayer.TagModifiedId(featureId, true);
        }
        else
        {
          trackingLayer.TagAsUnmodifiedId(featureId, true);
        }

        return resultBuffer.AddLispT();
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    [LispFunction("esri_WebFeatureLayer_listAttachments")]
    public static object AttachmentsList(ResultBuffer rb)
    {
      // Answers a LISP list of attachment names for one feature, given as the layer name and the
      // entity's ObjectId.
      try
      {
        // The length check ensures the ObjectId element exists before it is cast.
        if (rb == null || rb.AsArray().Length < 2)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var webFeatureLayer = GetWebFeatureLayer(rb);
        if (webFeatureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_WebFeatureLayerNotFound);

        // A second argument that is not an ObjectId makes this cast throw, and the catch below
        // turns it into a LISP error.
        var featureId = (ObjectId)rb.AsArray()[1].Value;
        if (!featureId.IsGood())
          return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommand_EntitySkipped);

        var resBuffer = new ResultBuffer();

        // The entity's group id is resolved and looked up as a CAD feature of this layer; the read
        // transaction is disposed without being committed.
        using (var tr = Active.Database.TransactionManager.StartTransaction())
        {
          if (FeatureLayerUtils.GetCadFeature(webFeatureLayer, featureId.GetGroupId(tr), Active.AfaDoc, tr) == null)
          {
            return resBuffer.AddLispErr(Strings.LispError_FeatureNotFound);
          }
        }

        // The connection comes after the local feature check, so an entity that is not in the
        // layer fails without a network.
        var res = ConnectWebFeatureLayer(webFeatureLayer);

        if (!res)
          return resBuffer.AddLispErr(Strings.WebFeatureLayer_NoConnectedLayersFound);

        if (!webFeatureLayer.GetSupportsAttachments())
        {
          return resBuffer.AddLispErr(Strings.Attachments_LayerDoesNotSupportAttachments);
        }

        var trackingLayer = Active.AfaDoc.AfaTrackingLayerManager.GetTrackingLayer(webFeatureLayer);
        // The tracking layer maps the drawing entity to the feature id the service uses for
        // attachments.
        var gisFeatureId = trackingLayer.GetTrackedFeatureId(featureId);

        var attachments = Task.Run(() => webFeatureLayer.QueryAttachmentsAsync(gisFeatureId)).Result;

        resBuffer.AddLispListBegin();
        // Names are added in the order the query returned them.
        foreach (var item in attachments)
        {
          resBuffer.AddLispString(item.Name);
        }
        resBuffer.AddLispListEnd();

        return resBuffer;
      }
      catch (Exception ex)
      {
        return new ResultBuffer().AddLispErr(ex.Message);
      }
    }

    [LispFunction("esri_webFeatureLayer_addAttachment")]
    public static object WebFeatureLayerAddAttachment(ResultBuffer rb)
    {
      // Uploads a local file as an attachment to one feature, given as the layer name, the entity
      // ObjectId and the file path.
      try
      {
        var resBuffer = new ResultBuffer();
        if (rb == null || rb.AsArray().Length < 3)
        {
          return resBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
        }

        var webFeatureLayer = GetWebFeatureLayer(rb);
        if (webFeatureLayer == null)
        {
          return resBuffer.AddLispErr(Strings.LispError_WebFeatureLayerNotFound);
        }

        var featureId = (ObjectId)rb.AsArray()[1].Value;
        if (!featureId.IsGood())
        {
          return resBuffer.AddLispErr(Strings.FeatureLayerCommand_EntitySkipped);
        }

        // A non-text third argument gives null here and is reported as a missing argument.
        var attachmentName = rb.AsArray()[2].Value as string;
        if (string.IsNullOrWhiteSpace(attachmentName))
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        // The file is checked before any connection, so a bad path fails without network use.
        if (!File.Exists(attachmentName))
          return new ResultBuffer().AddLispErr(Strings.CoordinateSystem_FileNotFound);

        var res = ConnectWebFeatureLayer(webFeatureLayer);

        if (!res)
          return resBuffer.AddLispErr(Strings.WebFeatureLayer_NoConnectedLayersFound);

        if (!webFeatureLayer.GetSupportsAttachments())
        {
          return resBuffer.AddLispErr(Strings.Attachments_LayerDoesNotSupportAttachments);
        }

        // Here the feature lookup comes after the connection and attachment support checks, the
        // opposite order from the list function.
        using (var tr = Active.Database.TransactionManager.StartTransaction())
        {
          if (FeatureLayerUtils.GetCadFeature(webFeatureLayer, featureId.GetGroupId(tr), Active.AfaDoc, tr) == null)
          {
            return resBuffer.AddLispErr(Strings.LispError_FeatureNotFound);
          }
        }

        var trackingLayer = Active.AfaDoc.AfaTrackingLayerManager.GetTrackingLayer(webFeatureLayer);
        var gisFeatureId = trackingLayer.GetTrackedFeatureId(featureId);

        // The upload is blocked on; a false result becomes a generic error message.
        var success = Task.Run(() => webFeatureLayer.AddAttachmentAsync(gisFeatureId, attachmentName)).Result;

        return success
          ? resBuffer.AddLispT()
          : resBuffer.AddLispErr(Strings.Common_AnErrorOccurred);
      }
      catch (Exception ex)
      {
        // Blocking on Result wraps failures in an AggregateException, so the first inner
        // exception's message is preferred when it has text.
        if (ex.InnerException != null && !string.IsNullOrWhiteSpace(ex.InnerException.Message))
        {
          return new ResultBuffer().AddLispErr(ex.InnerException.Message);
        }
        return new ResultBuffer().AddLispErr(ex.Message);
      }
    }

    [LispFunction("esri_webFeatureLayer_deleteAttachment")]
    public static object WebFeatureLayerDeleteAttachment(ResultBuffer rb)
    {
      // Deletes the attachment of one feature whose name matches the third argument, after
      // confirming that the feature has attachments and that one of them carries that name.
      try
      {
        // we're going to fill in an LspResultBuffer, and either send it back, or comminicate lispExceptions
        var resBuffer = new ResultBuffer();

        if (rb == null || rb.AsArray().Length < 3)
        {
          return resBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
        }

        var webFeatureLayer = GetWebFeatureLayer(rb);
        if (webFeatureLayer == null)
        {
          return resBuffer.AddLispErr(Strings.LispError_WebFeatureLayerNotFound);
        }

        var typedArray = rb.AsArray();
        var featureId = (ObjectId)typedArray[1].Value;
        if (!featureId.IsGood())
        {
          return resBuffer.AddLispErr(Strings.FeatureLayerCommand_EntitySkipped);
        }

        // Not checked for being blank; a value with no matching attachment name ends in
        // AttachmentNotExist.
        var targetAtch = typedArray[2].Value as string;

        var res = ConnectWebFeatureLayer(webFeatureLayer);

        if (!res)
          return resBuffer.AddLispErr(Strings.WebFeatureLayer_NoConnectedLayersFound);

        if (!webFeatureLayer.GetSupportsAttachments())
        {
          return resBuffer.AddLispErr(Strings.Attachments_LayerDoesNotSupportAttachments);
        }

        using (var tr = Active.Database.TransactionManager.StartTransaction())
        {
          if (FeatureLayerUtils.GetCadFeature(webFeatureLayer, featureId.GetGroupId(tr), Active.AfaDoc, tr) == null)
          {
            return resBuffer.AddLispErr(Strings.FeatureLayerCommand_NoFeaturesFound);
          }
        }

        var trackingLayer = Active.AfaDoc.AfaTrackingLayerManager.GetTrackingLayer(webFeatureLayer);
        var gisFeatureId = trackingLayer.GetTrackedFeatureId(featureId);

        var attachments = Task.Run(() => webFeatureLayer.QueryAttachmentsAsync(gisFeatureId)).Result;

        // A feature with no attachments gets its own message before the name search.
        if (attachments.Count() <= 0)
        {
          return resBuffer.AddLispErr(Strings.Attachments_NoAttachmentsFoundOnFeature);
        }

        // The name is checked before the delete so a missing attachment gets a message naming it,
        // not a service error.
        var attachmentExist = attachments.Any(f => f.Name.Equals(targetAtch));
        if (!attachmentExist)
        {
          return resBuffer.AddLispErr(string.Format(Strings.Attachments_AttachmentNotExist, targetAtch));
        }

        // A false result from the service becomes the deleting error message.
        var success = Task.Run(() => webFeatureLayer.DeleteAttachmentAsync(gisFeatureId, targetAtch)).Result;

        return success
          ? resBuffer.AddLispT()
          : resBuffer.AddLispErr(Strings.Attachments_ErrorDeleting);
      }
      catch (Exception ex)
      {
        // Failures from blocked tasks arrive wrapped, so the first inner exception's message is
        // used when it has text.
        if (ex.InnerException != null && !string.IsNullOrWhiteSpace(ex.InnerException.Message))
        {
          return new ResultBuffer().AddLispErr(ex.InnerException.Message);
        }
        return new ResultBuffer().AddLispErr(ex.Message);
      }
    }

    [LispFunction("esri_webFeatureLayer_downloadAttachment")]
    public static object WebFeatureLayerDownloadAttachment(ResultBuffer rb)
    {
      // Saves a named attachment of one feature to a local path; arguments are layer name, entity
      // ObjectId, attachment name, save path and an optional fifth T to allow overwriting.
      try
      {
        var resBuffer = new ResultBuffer();
        if (rb == null || rb.AsArray().Length < 4)
        {
          return resBuffer.AddLispErr(Strings.LispError_MissingArgumentGeneric);
        }

        var webFeatureLayer = GetWebFeatureLayer(rb);
        if (webFeatureLayer == null)
        {
          return resBuffer.AddLispErr(Strings.LispError_WebFeatureLayerNotFound);
        }

        var typedArray = rb.AsArray();
        var featureId = (ObjectId)typedArray[1].Value;
        if (!featureId.IsGood())
        {
          return resBuffer.AddLispErr(Strings.FeatureLayerCommand_EntitySkipped);
        }

        var attachmentName = typedArray[2].Value as string;
        var saveToPath = typedArray[3].Value as string;

        // The attachment name must be non-empty and the save path must not be blank.
        if (string.IsNullOrEmpty(attachmentName) || string.IsNullOrWhiteSpace(saveToPath))
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        // Accept a fifth parameter, T or nil, indicating whether overwriting is desired or not.
        var overwrite = typedArray.Length > 4 && typedArray[4].TypeCode == (int)LispDataType.T_atom;

        // If the directory is supplied without a filename, append the filename to the directory
        if (Directory.Exists(saveToPath))
        {
          // A path naming an existing directory gets the attachment name appended. Example: a
          // directory path with photo.jpg becomes that directory followed by a backslash and
          // photo.jpg.
          saveToPath = saveToPath + "\\" + attachmentName;
        }

        // With overwrite set, an existing file is deleted here, before the connection and download
        // steps run; without it the call stops with a request to enable overwriting.
        if (File.Exists(saveToPath))
        {
          if (overwrite)
          {
            File.Delete(saveToPath);
          }
          else
          {
            return new ResultBuffer().AddLispErr(Strings.Attachments_EnableOverwrite);
          }
        }

        var res = ConnectWebFeatureLayer(webFeatureLayer);

        if (!res)
          return resBuffer.AddLispErr(Strings.WebFeatureLayer_NoConnectedLayersFound);

        if (!webFeatureLayer.GetSupportsAttachments())
        {
          return resBuffer.AddLispErr(Strings.Attachments_LayerDoesNotSupportAttachments);
        }

        using (var tr = Active.Database.TransactionManager.StartTransaction())
        {
          if (FeatureLayerUtils.GetCadFeature(webFeatureLayer, featureId.GetGroupId(tr), Active.AfaDoc, tr) == null)
          {
            return resBuffer.AddLispErr(Strings.FeatureLayerCommand_NoFeaturesFound);
          }
        }

        var trackingLayer = Active.AfaDoc.AfaTrackingLayerManager.GetTrackingLayer(webFeatureLayer);
        var gisFeatureId = trackingLayer.GetTrackedFeatureId(featureId);

        var task = Task.Run(() => webFeatureLayer.QueryAttachmentsAsync(gisFeatureId));
        // An empty result gets its own message before the name is searched.
        if (task.Result.Count == 0)
        {
          return resBuffer.AddLispErr(Strings.Attachments_NoAttachmentsFoundOnFeature);
        }

        // Save the document with file path supplied
        var attachments = task.Result;
        var attachmentExist = attachments.Any(a => a.Name == attachmentName);
        if (!attachmentExist)
        {
          return resBuffer.AddLispErr(string.Format(Strings.Attachments_AttachmentNotExist, attachmentName));
        }

        // Uses the same predicate that Any just confirmed, so First finds a match.
        var targetAtch = attachments.First(x => x.Name == attachmentName);
        using (var client = new HttpClient())
        {
          // The file is opened before the request, so the failure branch below has a stream to
          // close and a file to delete.
          var fs = new FileStream(saveToPath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
          // The attachment is fetched from its RestLink with a plain HttpClient GET; no headers or
          // credentials are added here.
          var httpTask = Task.Run(() => client.GetAsync(targetAtch.RestLink)) ;

          var res2 = httpTask.Result;
          // A non-success status closes and deletes the file just created, so no empty file is
          // left behind.
          if (!res2.IsSuccessStatusCode)
          {
            fs.Close();
            File.Delete(saveToPath);
            return resBuffer.AddLispErr(Strings.LispError_GenericError);
          }
          // The response body is copied into the file and the stream closed, with Wait blocking
          // until both finish.
          Task.Run(async () =>
          {
            // The stream is closed only when the copy succeeds; only a successful response is
            // written to the file.
            await res2.Content.CopyToAsync(fs);
            fs.Close();

          }).Wait();

          // Checks that the file is present on disk before answering T.
          if (!File.Exists(saveToPath))
          {
            return resBuffer.AddLispErr(Strings.LispError_GenericError);
          }
        }
        return resBuffer.AddLispT();
      }
      // Capture local file I/O related or http related exceptions and communicate it back to AutoCAD
      catch (Exception ex)
      {
        // Catches local file and HTTP failures as well as argument errors.
        return new ResultBuffer().AddLispErr(ex.Message);
      }
    }

    [LispFunction("esri_webFeatureLayer_supportsAttachment")]
    public static object WebFeatureLayerSupportsAttachments(ResultBuffer rb)
    {
      // Answers T when the layer's service supports attachments and an error when it does not, not
      // nil; an empty map is reported before the arguments are checked.
      try
      {
        if (!Active.Map.WebFeatureLayers.Any())
          return new ResultBuffer().AddLispErr(Strings.LispError_NoWebFeatureLayers);

        if (rb == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        // With no active drawing the result is nil.
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
          return null;

        var webFeatureLayer = GetWebFeatureLayer(rb);

        if (webFeatureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);

        // Support is a service property, so the layer must be connected before asking.
        var connected = ConnectWebFeatureLayer(webFeatureLayer);
        if (!connected)
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_NoConnectedLayersFound);

        return webFeatureLayer.GetSupportsAttachments()
          ? new ResultBuffer().AddLispT()
          : new ResultBuffer().AddLispErr(Strings.Attachments_LayerDoesNotSupportAttachments);
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_branchNames")]
    public static object WebFeatureLayerVersionNamesFunction(ResultBuffer rb)
    {
      // Answers a LISP list of branch version names after connecting and confirming that the
      // service supports branch versions.
      try
      {
        var webFeatureLayer = GetWebFeatureLayer(rb);

        var connected = ConnectWebFeatureLayer(webFeatureLayer);
        if (!connected)
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_NoConnectedLayersFound);

        if (!webFeatureLayer.SupportsBranchVersions)
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_Error_BranchNotSupported);

        // The names are fetched on the thread pool and blocked on, like the other service calls
        // here.
        var task = Task.Run(async () => await webFeatureLayer.GetBranchVersionNames());
        IEnumerable<string> res = task.Result;

        var list = new ResultBuffer().AddLispListBegin();
        foreach (var versionName in res)
        {
          list.AddLispString(versionName);
        }

        return list.AddLispListEnd();
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_changeBranch")]
    public static object WebFeatureLayerChangeBranchFunction(ResultBuffer rb)
    {
      // Switches the layer to the branch named in the second argument after confirming that the
      // branch exists on the service.
      try
      {
        if (rb == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var webFeatureLayer = GetWebFeatureLayer(rb);
        if (webFeatureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_WebFeatureLayerNotFound);

        // An already connected layer skips ConnectWebFeatureLayer here, while the other branch
        // functions connect unconditionally.
        if (!webFeatureLayer.IsConnected && !ConnectWebFeatureLayer(webFeatureLayer))
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_NoConnectedLayersFound);

        if (!webFeatureLayer.SupportsBranchVersions)
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_BranchVersionNotSupported);

        var tvalues = rb.AsArray();
        if (tvalues.Length < 2)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var branchName = (tvalues[1].Value).ToString();
        if (string.IsNullOrWhiteSpace(branchName))
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        // GetBranchDetails is used as an existence check: an empty result stops the call before
        // anything changes.
        var task = Task.Run(async () => await webFeatureLayer.GetBranchDetails(branchName));
        var res = task.Result;
        if (res.IsEmpty)
          return new ResultBuffer().AddLispErr(Strings.LispError_UnableToFindBranch);

        // The switch itself is done by the feature layer service for the active document.
        AfaFeatureLayerService.Instance.ChangeBranchVersion(Active.AfaDoc, webFeatureLayer,branchName);

        return new ResultBuffer().AddLispT();
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_deleteBranch")]
    public static object WebFeatureLayerDeleteBranchFunction(ResultBuffer rb)
    {
      // Deletes the branch version named in the second argument on the service; the layer's
      // current branch cannot be deleted.
      try
      {
        if (rb == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var webFeatureLayer = GetWebFeatureLayer(rb);
        if (webFeatureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_WebFeatureLayerNotFound);

        if (!ConnectWebFeatureLayer(webFeatureLayer))
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_NoConnectedLayersFound);

        if (!webFeatureLayer.SupportsBranchVersions)
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_BranchVersionNotSupported);

        var tvalues = rb.AsArray();
        if (tvalues.Length < 2)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var branchName = (tvalues[1].Value).ToString();
        if (string.IsNullOrWhiteSpace(branchName))
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        // Compared as strings after the cast, so only an exact match of the current branch name is
        // refused here.
        if ((string)webFeatureLayer.BranchName == branchName)
          return new ResultBuffer().AddLispErr(Strings.LispError_CannotDeleteCurrentBranch);

        var task = Task.Run(async () => await webFeatureLayer.DeleteBranchVersion(branchName));
        // The service call's boolean result decides between T and a generic error.
        return task.Result ? new ResultBuffer().AddLispT() : new ResultBuffer().AddLispErr(Strings.LispError_GenericError);
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    // ReSharper disable once UnusedMember.Global
    [LispFunction("esri_webFeatureLayer_createBranch")]
    public static object WebFeatureLayerCreateBranch(ResultBuffer rb)
    {
      // Creates a branch version named in the second argument, with optional keyed DESCRIPTION and
      // ACCESS values; description defaults to empty and access to PRIVATE.
      try
      {
        var webFeatureLayer = GetWebFeatureLayer(rb);
        if (webFeatureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);

        if (!ConnectWebFeatureLayer(webFeatureLayer))
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_NoConnectedLayersFound);

        if (!webFeatureLayer.SupportsBranchVersions)
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_Error_BranchNotSupported);

        var tvalues = rb.AsArray();
        if (tvalues.Length < 2)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var branchName = (tvalues[1].Value).ToString();
        if (string.IsNullOrWhiteSpace(branchName))
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var dictionary = rb.ToDictionary();
        var description = string.Empty;
        if (dictionary.ContainsKey("DESCRIPTION"))
        {
          description = dictionary["DESCRIPTION"].ToString();
        }

        var accessString = "PRIVATE";
        if (dictionary.ContainsKey("ACCESS"))
        {
          accessString = dictionary["ACCESS"].ToString();
        }
        
        // The access text is turned into the branch access value that CreateBranchVersion takes.
        var branchAccess = BranchVersionAccessTypeEnum.Create(accessString);
        
        var task = Task.Run(async () => await webFeatureLayer.CreateBranchVersion(branchName, description, branchAccess));
        var res = task.Result;

        // A blank result from the service counts as failure; otherwise the returned string is
        // handed back to LISP.
        return string.IsNullOrWhiteSpace(res) ? new ResultBuffer().AddLispErr(Strings.LispError_GenericError) : new ResultBuffer().AddLispObject(res);
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    [LispFunction("esri_webFeatureLayer_branchInfo")]
    public static object WebFeatureLayerBranchInfo(ResultBuffer rb)
    {
      // Answers the properties of the branch named in the second argument as keyed values; a
      // failed connection uses the generic connection error here rather than the
      // no-connected-layers message.
      try
      {
        if (rb == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var webFeatureLayer = GetWebFeatureLayer(rb);
        if (webFeatureLayer == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_WebFeatureLayerNotFound);

        if (!ConnectWebFeatureLayer(webFeatureLayer))
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_ConnectionErrorGeneric);

        if (!webFeatureLayer.SupportsBranchVersions)
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_Error_BranchNotSupported);

        var tvalues = rb.AsArray();
        if (tvalues.Length < 2)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var branchName = (tvalues[1].Value).ToString();
        if (string.IsNullOrWhiteSpace(branchName))
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var task = Task.Run(async () => await webFeatureLayer.GetBranchVersionProperties(branchName));
        var res = task.Result;

        // An empty property set is treated as an unknown or unreadable branch.
        if (!res.Any())
          return new ResultBuffer().AddLispErr(Strings.WebFeatureLayer_UnableToGetBranchProperties);

        var resBuffer = new ResultBuffer();

        foreach (var pair in res)
        {
          // The pairs are not wrapped in a list begin and end, unlike the sublayer property
          // output.
          resBuffer.AddLispKeyedValue(pair.Key, pair.Value);
        }

        return resBuffer;
      }
      catch (Exception ex)
      {
        var buffer = new ResultBuffer();
        return buffer.AddLispErr(ex.Message);
      }
    }

    /// <summary>
    /// Utility command and debugging command to see if a url can be connected to as a FeatureService
    /// </summary>
    /// <param name="arguments"></param>
    /// <returns></returns>
    [LispFunction("esri_testurl")]
    public static object TestUrlLspFunction(ResultBuffer arguments)
    {
      // Checks only the network state, the argument shape and VerifyUrl; no layers are created, so
      // T means the URL passed those checks.
      try
      {
        if (arguments == null)
          return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

        var resultBuffer = new ResultBuffer();

        if (!Active.Session.NetworkAvailable)
        {
          resultBuffer.AddLispErr(Strings.Command_RequiresNetworkConnection);
          return resultBuffer;
        }

        if (!arguments.HasValidArgumentCount(1, resultBuffer))
          return resultBuffer;

        if (!arguments.HasValidTextArgument(0, resultBuffer))
          return resultBuffer;

        var argument = arguments.GetArgAt(0);

        var url = argument.Value.ToString();

        // A rejected URL gives the generic command error here, not the invalid URL message used by
        // the add function.
        if (!CommandHelper.VerifyUrl(url))
          return resultBuffer.AddLispErr(Strings.Command_ErrorGeneric);

        return resultBuffer.AddLispT();
      }
      catch (Exception ex)
      {
        return new ResultBuffer().AddLispErr(ex.Message);
      }
    }

    /// <summary>
    /// Returns false without trying when the session reports no network; otherwise it blocks until
    /// ConnectAsync reports whether the layer connected.
    /// </summary>
    private static bool ConnectWebFeatureLayer(AfcWebFeatureLayer webFeatureLayer, bool forceReconnect = false)
    {
      if (!Active.Session.NetworkAvailable)
        return false;

      // Inside Task.Run there is no AutoCAD synchronization context, so the continuations of
      // ConnectAsync run on pool threads, and the blocking Result below does not wait on the
      // thread it is blocking.
      var connectTask = Task.Run(async () =>
        await webFeatureLayer.ConnectAsync(forceReconnect));
      return connectTask.Result;
    }

    /// <summary>
    /// Reads a layer name from the first argument and looks it up in the active map; returns null
    /// for null or empty buffers, non-text values and blank names.
    /// </summary>
    private static AfcWebFeatureLayer GetWebFeatureLayer(ResultBuffer argument)
    {
      if (argument == null)
        return null;

      var typedValues = argument.AsArray();

      if (typedValues.Length < 1)
        return null;

      var typedValue = typedValues[0];

      // Both the LISP text code and the DXF text code are accepted for the name.
      if (typedValue.TypeCode != (int)LispDataType.Text && typedValue.TypeCode !=
          (int)DxfCode.Text)
        return null;

      var layerName = (typedValue.Value).ToString();

      if (string.IsNullOrWhiteSpace(layerName))
        return null;

      return Active.Map.GetWebFeatureLayer(layerName);
    }

    //This should only get used for commands, because it uses a list of parameters that ctype ignores
    //It also assumes the 2nd element of the ResultBuffer is the subtypelayer
    private static AfcWebSubtypeLayer GetWebSubtypeLayerFromSecondArgument(ResultBuffer argument, AfcWebFeatureLayer parentLayer)
    {
      // Reads a sublayer name from the second argument and finds it among the parent layer's
      // sublayers.
      if (argument == null)
        return null;

      var typedValues = argument.AsArray();

      if (typedValues.Length < 2)
        return null;

      var typedValue = typedValues[1];

      // Only the LISP text code is accepted here, so a keyed list or a DXF text value in the
      // second place yields null.
      if (typedValue.TypeCode != (int)LispDataType.Text)
        return null;

      var layerName = (typedValue.Value).ToString();

      if (string.IsNullOrWhiteSpace(layerName))
        return null;
      
      var childLayer = parentLayer.GetSubLayer(layerName);
      // A sublayer that is not a subtype layer also gives null through the as cast.
      return childLayer as AfcWebSubtypeLayer;
    }

    /// <summary>
    /// Fetches all layers at the URL and keeps the web feature layers, setting each one's
    /// definition expression when one is given.
    /// </summary>
    private static async Task<AfcLayerCollection> CreateFeatureLayers(string url, DomainCollection domainCollection, AfcFeatureLayerPropertyTemplateCollection templateCollection, string definitionExpression = null)
    {
      var featureLayers = await AfcLayer.CreateAfcLayers(url, domainCollection, templateCollection);

      // Null is returned only when the service yields no layers at all; layers of other kinds
      // produce an empty collection instead.
      if (featureLayers == null || !featureLayers.Any())
        return null;

      var afcWebFeatureLayers = featureLayers.OfType<AfcWebFeatureLayer>();

      if (string.IsNullOrWhiteSpace(definitionExpression))
        return new AfcLayerCollection(afcWebFeatureLayers);

      foreach (var webFeatureLayer in afcWebFeatureLayers)
      {
        // Every layer from the URL gets the same expression.
        webFeatureLayer.DefinitionExpression = definitionExpression;
      }
      return new AfcLayerCollection(afcWebFeatureLayers);
    }

    /// <summary>
    /// Turns the layer's properties into a flat run of keyed values; DATUMTRANSFORMATION is written
    /// through its own helper instead.
    /// </summary>
    private static ResultBuffer ToResultBuffer(this AfcWebFeatureLayer layer)
    {
      if (layer == null)
        return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);

      var layerProperties = layer.GetProperties(Active.AfaDoc);

      var resBuffer = new ResultBuffer();

      foreach (var pair in layerProperties)
      {
        if (pair.Key.Equals("DATUMTRANSFORMATION"))
        {
          // The value is passed with an as cast, so a value of another type reaches the helper as
          // null.
          resBuffer.AddDatumTransformationValue(layerProperties["DATUMTRANSFORMATION"] as AfcDatumTransformation);
        }
        else
        {
          resBuffer.AddLispKeyedValue(pair.Key, pair.Value);
        }
      }

      return resBuffer;
    }

    /// <summary>
    /// Writes a fixed set of sublayer properties inside a LISP list, with NAME first and EDITMODE
    /// last.
    /// </summary>
    private static ResultBuffer ToResultBuffer(this AfcWebSubtypeLayer layer)
    {
      if (layer == null)
        return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);

      var resBuffer = new ResultBuffer();

      var res = resBuffer.AddLispListBegin()
        .AddLispKeyedValue("NAME", layer.Name)
        .AddLispKeyedValue("PARENTNAME", layer.Parent.Name)
        .AddLispKeyedValue("GEOMTYPE", layer.GeometryType.ToString())
        .AddLispKeyedValue("CADLAYER", layer.Symbol.LayerName)
        .AddLispKeyedValue("CADBLOCK", layer.Symbol.SymbolDescriptor)
        .AddLispKeyedValue("PARENTURL", layer.Parent.PropertyUri)
        .AddLispKeyedValue("SUBLAYERID", layer.SubLayerId)
        .AddLispKeyedValue("EDITMODE", layer.IsLocked ? "QUERY" : "EDIT");

      return res.AddLispListEnd();
    }

    /// <summary>
    /// Sums additions, updates and deletions from the single change record. Example: 2 additions, 1
    /// update and 0 deletions give 3; callers treat any value above zero as having pending edits.
    /// </summary>
    private static int WebFeatureLayerChangeCount(AfcWebFeatureLayer featureLayer)
    {
      var flcArray = AfaFeatureLayerService.GetFeatureLayerSynchronizationChanges(Active.AfaDoc, new List<AfcWebFeatureLayer> { featureLayer });

      return flcArray[0].Additions + flcArray[0].Updates + flcArray[0].Deletions;
    }

  }
}
