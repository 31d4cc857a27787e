/*
 * Wraps AutoCAD editor prompts for the plugin's commands. It offers numbered keyword menus for
 * blocks, feature layers, sub-layers, fields, locators, geocode results, map layers and portals,
 * plus numeric, string, point, corner, distance and selection prompts. Static helpers prompt on
 * their own, while instance prompts share the Status property: once an instance prompt is
 * cancelled it stays Cancelled, and later instance prompts that check it return null, empty,
 * default or false without asking. A static count pairs constructor calls with Dispose, so when
 * helpers are nested only the last one disposed writes the finished or cancelled line. Most list
 * menus return the only choice directly when exactly one exists, and parse the typed keyword back
 * into the chosen item.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Common.FilterExpression;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Domains;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Locators;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Features;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ArcGISForCad.Portal;
using ArcGISForCad.Layers.MapLayers;
using Exception = System.Exception;

namespace ArcGISForAutoCAD.Common
{
    public class CommandHelper : IDisposable
    {
        /// <summary>
        /// The True, False, Yes and No names are the keywords that the true/false and yes/no
        /// prompts below add, and they compare the response against them.
        /// </summary>
        public const string AddKeywordName = "Add";

        /// <summary>
        /// Flags for registered commands: they use the pick-first set, redraw, refuse paper space
        /// and the block editor, and add no undo marker.
        /// </summary>
        public const CommandFlags CommandFlags = Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet
                                                 | Autodesk.AutoCAD.Runtime.CommandFlags.Redraw
                                                 | Autodesk.AutoCAD.Runtime.CommandFlags.NoPaperSpace
                                                 | Autodesk.AutoCAD.Runtime.CommandFlags.NoUndoMarker
                                                 | Autodesk.AutoCAD.Runtime.CommandFlags.NoBlockEditor;

        /// <summary>
        /// Same flags plus NoHistory, which keeps the command out of the command-line history.
        /// </summary>
        public const CommandFlags CommandFlagsNoHistory = Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet
                                                          | Autodesk.AutoCAD.Runtime.CommandFlags.Redraw
                                                          | Autodesk.AutoCAD.Runtime.CommandFlags.NoPaperSpace
                                                          | Autodesk.AutoCAD.Runtime.CommandFlags.NoUndoMarker
                                                          | Autodesk.AutoCAD.Runtime.CommandFlags.NoBlockEditor
                                                          | Autodesk.AutoCAD.Runtime.CommandFlags.NoHistory;

        /// <summary>
        /// Holds exactly the same bits as CommandFlagsNoHistory under a separate name.
        /// </summary>
        public const CommandFlags CommandFlagsTestCommands = Autodesk.AutoCAD.Runtime.CommandFlags.UsePickSet
                                                             | Autodesk.AutoCAD.Runtime.CommandFlags.Redraw
                                                             | Autodesk.AutoCAD.Runtime.CommandFlags.NoPaperSpace
                                                             | Autodesk.AutoCAD.Runtime.CommandFlags.NoUndoMarker
                                                             | Autodesk.AutoCAD.Runtime.CommandFlags.NoBlockEditor
                                                             | Autodesk.AutoCAD.Runtime.CommandFlags.NoHistory;

        public const string CommandGroupName = "AFA";
        public const string DeleteKeywordName = "Delete";
        public const string FalseKeywordName = "False";
        public const string ListKeywordName = "List";
        public const string NoKeywordName = "No";
        public const string TrueKeywordName = "True";
        public const string YesKeywordName = "Yes";
        /// <summary>
        /// Shared options for PromptSelectionSet: duplicates are dropped, and objects outside the
        /// current space and paper-space viewports are rejected.
        /// </summary>
        private static readonly PromptSelectionOptions SelectionOptions = new PromptSelectionOptions { AllowDuplicates = false, RejectObjectsFromNonCurrentSpace = true, RejectPaperspaceViewport = true };
        /// <summary>
        /// Layer-name condition built from an AutoCAD wildcard pattern that matches a fixed
        /// four-letter prefix in any letter case followed by an underscore; NotEqual turns the
        /// match into an exclusion.
        /// </summary>
        private static readonly LayerCondition EsriLayerExclusionCondition = new LayerCondition(@"[Ee][Ss][Rr][Ii]_*", Comparison.NotEqual);
        /// <summary>
        /// Static, so it spans every instance; it goes up in the constructor and down once per
        /// helper in WriteSuccess, which prints only when it reaches zero.
        /// </summary>
        private static int _refCount;
        /// <summary>
        /// Set by WriteSuccess so that a second Dispose neither decrements the shared count again
        /// nor prints again.
        /// </summary>
        private bool _disposed;

        public CommandHelper()
        {
            // Example: a command creates helper A (count 1) and calls code that creates helper B
            // (count 2); disposing B leaves 1 and prints nothing, and disposing A reaches 0 and
            // prints.
            _refCount++;
        }

        /// <summary>
        /// Sticky cancel flag for this instance. The instance prompts set it to Cancelled on an
        /// escape or an unusable answer, nothing here resets it, and WriteSuccess reads it to
        /// choose the final message.
        /// </summary>
        public BufferStatus Status { get; private set; }

        /// <summary>
        /// Filter built once from the condition's result buffer, for selections limited to entities
        /// whose layer name does not match the pattern.
        /// </summary>
        public static SelectionFilter EsriLayerExclusionFilter { get; } = new SelectionFilter(EsriLayerExclusionCondition.ToResultBuffer().AsArray());

        /// <summary>
        /// Offers the point symbol kinds as keywords and maps the chosen keyword back through the
        /// dictionary. Cancel or any other non-OK status yields Automatic even when Automatic was
        /// not offered, so a caller cannot tell a cancel from that choice. Being static, it never
        /// touches Status.
        /// </summary>
        public static AfaSymbolTypeEnum PromptPointSymbolTypes(string message, bool includeAutomatic = false)
        {
            var featureDict = new Dictionary<string, AfaSymbolTypeEnum>
            {
                {"Blockreference", AfaPointSymbolTypeEnum.Insert},
                {"Point", AfaPointSymbolTypeEnum.Point},
                {"Cogopoint", AfaPointSymbolTypeEnum.CogoPoint}
            };

            if (includeAutomatic)
            {
                featureDict.Add("Automatic", AfaSymbolTypeEnum.Automatic);
            }

            var promptIntOptions = new PromptKeywordOptions(message);

            foreach (var key in featureDict.Keys)
            {
                promptIntOptions.Keywords.Add(key);
            }

            // Enter alone is not accepted as an answer.
            promptIntOptions.AllowNone = false;

            var response = Active.Editor.GetKeywords(promptIntOptions);

            if (response.Status != PromptStatus.OK)
            {
                return AfaSymbolTypeEnum.Automatic;
            }

            // A returned keyword missing from the dictionary also falls back to Automatic instead
            // of throwing.
            return !featureDict.ContainsKey(response.StringResult) ? AfaSymbolTypeEnum.Automatic : featureDict[response.StringResult];
        }

        /// <summary>
        /// Lists every non-layout block definition in the current database as numbered keywords and
        /// returns the chosen block's name. It returns null when the table cannot be read, when no
        /// blocks exist, or when the user cancels.
        /// </summary>
        public static string PromptBlockNames(string message)
        {
            // The finally block commits this transaction on every exit, including early returns
            // and rethrown exceptions; only reads are made, so the commit just ends it.
            using var transaction = Active.Database.TransactionManager.StartTransaction();

            try
            {
                if (transaction.GetObject(Active.Database.BlockTableId, OpenMode.ForRead) is not BlockTable blockTable)
                {
                    return null;
                }

                var blockDictionary = new Dictionary<int, string>();
                // Numbering starts at 1 and advances only for kept records, so the numbers stay
                // consecutive after layouts are skipped.
                var blockCount = 1;
                foreach (var blockTableRecordID in blockTable)
                {
                    var blockTableRecord = (BlockTableRecord)transaction.GetObject(blockTableRecordID, OpenMode.ForRead);

                    // Layout blocks such as model space and paper-space layouts are not offered.
                    if (blockTableRecord.IsLayout)
                    {
                        continue;
                    }

                    blockDictionary.Add(blockCount++, blockTableRecord.Name);
                }

                if (!blockDictionary.Any())
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoBlocksFound);
                    return null;
                }

                var promptOptions = new PromptKeywordOptions(message);
                foreach (var featureKeyValue in blockDictionary)
                {
                    // The number is both the keyword and its local name, so the user types a
                    // number, and the sanitized name is only displayed. Example: blocks Door and
                    // Window give keywords 1 and 2, shown as "1 - Door" and "2 - Window".
                    var displayValue = $"{featureKeyValue.Key} - {featureKeyValue.Value.SanitizeStringForPrompt()}";
                    var keywordValue = $"{featureKeyValue.Key}";
                    promptOptions.Keywords.Add(keywordValue, keywordValue, displayValue);
                }

                promptOptions.AllowNone = false;

                var response = Active.Editor.GetKeywords(promptOptions);

                // The keyword is parsed back to its number and looked up; any other outcome falls
                // through to the cancelled message below.
                if (response.Status == PromptStatus.OK && int.TryParse(response.StringResult, out var selection) && blockDictionary.ContainsKey(selection))
                {
                    return blockDictionary[selection];
                }
            }
            catch (Exception e)
            {
                DisplayMessageService.CommandLineMessageService.WriteExceptionDebugMessage(e);
                // The exception is logged and rethrown to the caller, and the finally block still
                // commits.
                throw;
            }
            finally
            {
                transaction.Commit();
            }

            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
            return null;
        }

        /// <summary>
        /// Static selection with a caller-supplied filter. Any exception is logged and reported as
        /// PromptStatus.Error with an empty result, so callers must check status rather than catch.
        /// </summary>
        public static IEnumerable<ObjectId> PromptEntities(SelectionFilter filter, out PromptStatus status)
        {
            var options = new PromptSelectionOptions
            {
                AllowDuplicates = false,
                RejectObjectsFromNonCurrentSpace = true,
                RejectPaperspaceViewport = true,
                MessageForAdding = Strings.GenericCommand_EntityAdded,
                MessageForRemoval = Strings.GenericCommand_EntitySkipped
            };

            try
            {
                return Active.Editor.GetSelectionIds(options, filter, out status);
            }
            catch (Exception e)
            {
                e.LogDebug();
                status = PromptStatus.Error;
                return Enumerable.Empty<ObjectId>();
            }
        }

        /// <summary>
        /// Asks True/False with an empty message and returns true or false on an answer; otherwise
        /// it writes the cancelled line and returns null. Being static, it neither reads nor sets
        /// Status.
        /// </summary>
        public static bool? PromptTrueFalse()
        {
            var keywordOptions = new PromptKeywordOptions("") { Message = "" };
            keywordOptions.Keywords.Add(TrueKeywordName);
            keywordOptions.Keywords.Add(FalseKeywordName);

            var response = Active.Editor.GetKeywords(keywordOptions);

            if (response.Status == PromptStatus.OK)
            {
                return response.StringResult == TrueKeywordName;
            }

            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
            return null;
        }

        /// <summary>
        /// This overload folds cancel into false, so false can mean either the False keyword or no
        /// answer.
        /// </summary>
        public static bool PromptTrueFalse(string message)
        {
            var keywords = new PromptKeywordOptions(message);
            keywords.Keywords.Add(TrueKeywordName);
            keywords.Keywords.Add(FalseKeywordName);
            var response = Active.Editor.GetKeywords(keywords);

            return response.Status == PromptStatus.OK && response.StringResult == TrueKeywordName;
        }

        /// <summary>
        /// Dispose only reports the outcome through WriteSuccess. Wrap the helper in a using block
        /// so the message appears after the command's prompts.
        /// </summary>
        public void Dispose()
        {
            WriteSuccess();
        }

        /// <summary>
        /// Asks for a point, then for a rubber-band corner from it, and returns the box they span.
        /// It returns null if either prompt is not answered, and it does not read or set Status.
        /// </summary>
        public Extents3d? PromptCorners(string messageFirst, string messageSecond)
        {
            var firstPointResult = Active.Editor.GetPoint(new PromptPointOptions("\n" + messageFirst + @": "));

            if (firstPointResult.Status != PromptStatus.OK)
            {
                return null;
            }

            var firstPoint = firstPointResult.Value;
            var secondPointResult = Active.Editor.GetCorner("\n" + messageSecond + @": ", firstPoint);

            if (secondPointResult.Status != PromptStatus.OK)
            {
                return null;
            }

            var secondPoint = secondPointResult.Value;
            // Starting the extents at the first point and adding both points makes min and max the
            // per-axis bounds, whichever corner was picked first. Example: first (10,5,0), second
            // (2,8,0) gives min (2,5,0) and max (10,8,0).
            var extent = new Extents3d(firstPoint, firstPoint);
            extent.AddPoint(firstPoint);
            extent.AddPoint(secondPoint);

            return extent;
        }

        /// <summary>
        /// Asks for two points, the second with a dashed rubber-band line from the first, and
        /// returns the displacement between them, or null on any non-OK answer. Example: (1,1,0)
        /// then (4,5,0) returns (3,4,0), whose length is 5.
        /// </summary>
        public Vector3d? PromptDistance(string messageFirst, string messageSecond)
        {
            var firstPointResult = Active.Editor.GetPoint(new PromptPointOptions("\n" + messageFirst + @": ") { UseDashedLine = true });

            if (firstPointResult.Status != PromptStatus.OK)
            {
                return null;
            }

            var firstPoint = firstPointResult.Value;

            var secondPointResult = Active.Editor.GetPoint(new PromptPointOptions("\n" + messageSecond + @": ")
            {
                BasePoint = firstPoint,
                UseBasePoint = true,
                UseDashedLine = true
            });

            if (secondPointResult.Status != PromptStatus.OK)
            {
                return null;
            }

            var secondPoint = secondPointResult.Value;

            return secondPoint - firstPoint;
        }

        /// <summary>
        /// Prompts the user to enter a double value using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="message">the message in the UI</param>
        /// <param name="defaultValue">the default value</param>
        /// <param name="allowNegative">allow negative values</param>
        /// <param name="allowZero">allow zero values</param>
        /// <returns>the double value or null if the user cancels</returns>
        public double? PromptDouble(string message, double? defaultValue, bool allowNegative = true, bool allowZero = true)
        {
            // Once this helper is cancelled, no further prompt is shown.
            if (Status == BufferStatus.Cancelled)
            {
                return null;
            }

            // AllowNegative and AllowZero make the editor itself reject such input and ask again,
            // so the caller never receives it.
            var promptOptions = new PromptDoubleOptions(message) { AllowNegative = allowNegative, AllowZero = allowZero };

            if (defaultValue.HasValue)
            {
                promptOptions.DefaultValue = defaultValue.Value;
            }

            var response = Active.Editor.GetDouble(promptOptions);

            if (response.Status == PromptStatus.OK)
            {
                return response.Value;
            }

            // Any non-OK status, cancel or otherwise, marks the whole helper cancelled, which
            // skips later instance prompts.
            Status = BufferStatus.Cancelled;
            return null;
        }

        /// <summary>
        /// Prompts the user to select a single entity using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="featureLayer">the feature layer</param>
        /// <param name="promptStatus">the prompt status</param>
        /// <returns>the object id or null if the user cancels</returns>
        public ObjectId PromptEntity(IFeatureSchema featureLayer, out PromptStatus promptStatus)
        {
            // SingleOnly together with SinglePickInSpace ends the selection after one pick, so at
            // most one id comes back.
            var options = new PromptSelectionOptions
            {
                AllowDuplicates = false,
                RejectObjectsFromNonCurrentSpace = true,
                RejectPaperspaceViewport = true,
                SingleOnly = true,
                SinglePickInSpace = true,
                MessageForAdding = Strings.FeatureLayerCommand_EntityAdded,
                MessageForRemoval = Strings.FeatureLayerCommand_EntitySkipped
            };

            try
            {
                // The filter comes from the layer schema, so only entities matching that layer can
                // be picked. If nothing is picked, the result is ObjectId.Null alongside whatever
                // status the editor returned.
                var entities = Active.Editor.GetSelectionIds(options, featureLayer.ToSelectionFilter(), out promptStatus).ToList();
                return entities.Any() ? entities.First() : ObjectId.Null;
            }
            catch (Exception e)
            {
                // Exceptions are logged and turned into an Error status and a null id; Status is
                // not changed.
                e.LogDebug();
                promptStatus = PromptStatus.Error;
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Prompts the user to select a 0-n entities using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="featureLayer">the schema form the layer</param>
        /// <param name="status">the result of the prompt</param>
        /// <returns>an enumerable of the entities matching the schema of the layer</returns>
        public IEnumerable<ObjectId> PromptFeatureEntities(IFeatureSchema featureLayer, out PromptStatus status)
        {
            // Same options as PromptEntities but with the feature-layer messages and a
            // schema-derived filter. Neither method reads or sets Status.
            var options = new PromptSelectionOptions
            {
                AllowDuplicates = false,
                RejectObjectsFromNonCurrentSpace = true,
                RejectPaperspaceViewport = true,
                MessageForAdding = Strings.FeatureLayerCommand_EntityAdded,
                MessageForRemoval = Strings.FeatureLayerCommand_EntitySkipped
            };

            try
            {
                return Active.Editor.GetSelectionIds(options, featureLayer.ToSelectionFilter(), out status);
            }
            catch (Exception e)
            {
                e.LogDebug();
                status = PromptStatus.Error;
                return Enumerable.Empty<ObjectId>();
            }
        }

        /// <summary>
        /// Prompts the user to select a feature layer using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="message">the message in the UI</param>
        /// <param name="featureLayers">the feature layers</param>
        /// <returns>the feature layer selected or null if not in the list</returns>
        public AfcFeatureLayer PromptFeatureLayer(string message, IReadOnlyList<AfcFeatureLayer> featureLayers)
        {
            if (Status == BufferStatus.Cancelled)
            {
                return null;
            }

            var promptOptions = new PromptKeywordOptions(message) { AllowNone = false };

            // An empty list returns null without prompting and without marking the helper
            // cancelled.
            if (!featureLayers.Any())
            {
                return null;
            }

            // A single layer is returned directly, again without a prompt.
            if (featureLayers.Count == 1)
            {
                return featureLayers[0];
            }

            // Layer ids double as keywords, so the typed number is matched against LayerId, not a
            // list position. Example: layers with ids 3 and 7 are offered as 3 and 7, and typing 7
            // returns the second layer.
            foreach (var featureLayer in featureLayers)
            {
                var displayValue = $"{featureLayer.LayerId} - {featureLayer.Name.SanitizeStringForPrompt()}";
                var keywordValue = $"{featureLayer.LayerId}";
                promptOptions.Keywords.Add(keywordValue, keywordValue, displayValue);
            }

            var response = Active.Editor.GetKeywords(promptOptions);

            if (response.Status == PromptStatus.OK)
            {
                if (int.TryParse(response.StringResult, out var featureLayerId))
                {
                    // If no layer has the parsed id, FirstOrDefault yields null and Status is left
                    // as it was.
                    return featureLayers.FirstOrDefault(f => f.LayerId == featureLayerId);
                }
            }

            // Reached on a non-OK answer or on a keyword that does not parse as an integer.
            Status = BufferStatus.Cancelled;
            return null;
        }

        /// <summary>
        /// Prompts the user to select a feature layer using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="message">the message in the UI</param>
        /// <param name="featureLayers">the feature layers</param>
        /// <returns>the feature layer selected or null if not in the list</returns>
        public IReadOnlyList<AfcFeatureLayer> PromptFeatureLayerOrAll(string message, IReadOnlyList<AfcFeatureLayer> featureLayers)
        {
            // An already cancelled helper gets null here, whereas the empty and cancel cases below
            // return an empty list, so callers must handle both.
            if (Status == BufferStatus.Cancelled)
            {
                return null;
            }

            var promptOptions = new PromptKeywordOptions(message) { AllowNone = false };

            // No layers gives an empty list and one layer gives a one-element list, both without
            // prompting.
            if (!featureLayers.Any())
            {
                return new List<AfcFeatureLayer>();
            }

            if (featureLayers.Count == 1)
            {
                return new List<AfcFeatureLayer> { featureLayers[0] };
            }

            // Keyword 0 is added first and stands for every layer; the other keywords are LayerId
            // values, as in PromptFeatureLayer.
            promptOptions.Keywords.Add("0", "0", $"0 - {Strings.AddData_AllItems}");

            foreach (var featureLayer in featureLayers)
            {
                var keywordValue = $"{featureLayer.LayerId.ToString()}";
                var displayValue = $"{keywordValue} - {featureLayer.Name.SanitizeStringForPrompt()}";
                promptOptions.Keywords.Add(keywordValue, keywordValue, displayValue);
            }

            var response = Active.Editor.GetKeywords(promptOptions);

            if (response.Status == PromptStatus.OK)
            {
                if (int.TryParse(response.StringResult, out var featureLayerId))
                {
                    // A nonzero id yields a one-element list holding the layer with that id; 0
                    // returns the input list itself.
                    if (featureLayerId != 0)
                    {
                        IReadOnlyList<AfcFeatureLayer> list = new List<AfcFeatureLayer>
                        {
                            featureLayers.FirstOrDefault(f => f.LayerId == featureLayerId)
                        };

                        return list;
                    }

                    return featureLayers;
                }
            }

            Status = BufferStatus.Cancelled;
            return new List<AfcFeatureLayer>();
        }

        /// <summary>
        /// Prompts the user to select a field using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="message">the message in the UI</param>
        /// <param name="fieldList">the fields to select from</param>
        /// <returns>the field selected or null if not in the list</returns>
        public IAfcField PromptField(string message, IReadOnlyList<IAfcField> fieldList)
        {
            if (Status == BufferStatus.Cancelled)
            {
                return null;
            }

            var promptOptions = new PromptKeywordOptions(message) { AllowNone = false };

            // Empty and single-field lists behave as in PromptFeatureLayer.
            if (!fieldList.Any())
            {
                return null;
            }

            if (fieldList.Count == 1)
            {
                return fieldList[0];
            }

            // Fields are keyed by zero-based position, so the parsed number indexes the list
            // directly. Example: fields Name, Area and Owner become keywords 0, 1 and 2, and
            // typing 2 returns Owner.
            var iterativeKeyCount = 0;
            foreach (var _ in fieldList)
            {
                var displayValue = $"{iterativeKeyCount} - {fieldList[iterativeKeyCount].FieldName.SanitizeStringForPrompt()}";
                var keywordValue = $"{iterativeKeyCount}";
                promptOptions.Keywords.Add(keywordValue, keywordValue, displayValue);
                iterativeKeyCount++;
            }

            var response = Active.Editor.GetKeywords(promptOptions);

            if (response.Status == PromptStatus.OK && int.TryParse(response.StringResult, out var intResponse))
            {
                // Both branches index the list at the parsed number, so 0 picks the first field.
                return intResponse != 0 ? fieldList[intResponse] : fieldList[0];
            }

            Status = BufferStatus.Cancelled;
            return null;
        }

        /// <summary>
        /// Prompts the user to enter a field value using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="fieldType">the type of the field</param>
        /// <param name="fieldDomain">a domain to validate a value against</param>
        /// <returns>the field value or null if the value is not validated</returns>
        public IConvertible PromptFieldValue(FieldType fieldType, AfcDomain fieldDomain = null)
        {
            if (Status == BufferStatus.Cancelled)
            {
                return null;
            }

            // A fixed literal prompt; for a range domain, its bounds are appended below.
            var prompt = "Enter value";

            IConvertible value = null;
            var isCodedValueDomain = false;
            var isRangeValueDomain = false;
            var isValidValue = false;

            // With no domain both flags stay false, and the typed-entry branch is taken.
            if (fieldDomain != null)
            {
                isCodedValueDomain = fieldDomain is AfcCodedValueDomain;
                isRangeValueDomain = fieldDomain is AfcRangeDomain;
            }

            // Coded-value domains get a keyword menu; range domains and fields without a domain go
            // through the typed prompts in the default branch.
            switch (isCodedValueDomain)
            {
                case true:
                    {
                        var codedValueDomain = (AfcCodedValueDomain)fieldDomain;
                        var iterativeKeyCount = 1;
                        var promptKeywordOptions = new PromptKeywordOptions(prompt);
                        foreach (var valueHandle in codedValueDomain.CodedValues)
                        {
                            var displayValue = $"{iterativeKeyCount} - {valueHandle.Description}";
                            // Each keyword's global name is the code formatted with the invariant
                            // culture, its local name is the running number the user types, and
                            // its display pairs that number with the description. Example: codes
                            // 10 and 20 described as Low and High show "1 - Low" and "2 - High";
                            // typing 2 returns "20".
                            promptKeywordOptions.Keywords.Add(valueHandle.Handle.ToString(CultureInfo.InvariantCulture), $"{iterativeKeyCount}", displayValue);
                            iterativeKeyCount++;
                        }

                        // Repeats only when the status is neither OK nor Cancel. The code comes
                        // back as a string, not parsed to fieldType, and a cancel here does not
                        // set Status.
                        while (!isValidValue)
                        {
                            var response = Active.Editor.GetKeywords(promptKeywordOptions);

                            if (response.Status.Equals(PromptStatus.OK))
                            {
                                return response.StringResult;
                            }

                            if (response.Status.Equals(PromptStatus.Cancel))
                            {
                                return null;
                            }
                        }

                        break;
                    }
                default:
                    {
                        AfcRangeDomain rangeDomain = null;

                        if (isRangeValueDomain)
                        {
                            rangeDomain = (AfcRangeDomain)fieldDomain;
                            // Example: bounds 1 and 10 make the prompt "Enter value (1 - 10)".
                            prompt += $" ({rangeDomain.Min} - {rangeDomain.Max})";
                        }

                        // Asks again until a value parses and lies inside any range, or until a
                        // nested prompt cancels the helper. PromptDouble, PromptShort and
                        // PromptString set Status themselves, which ends the loop.
                        while (isValidValue == false && Status != BufferStatus.Cancelled)
                        {
                            switch (fieldType)
                            {
                                case FieldType.String:
                                    value = PromptString(prompt);
                                    break;
                                case FieldType.Double:
                                    value = PromptDouble(prompt, 0.0);
                                    break;
                                case FieldType.Single:
                                    {
                                        var doublePromptResult = PromptDouble(prompt, 0.0);

                                        // A double outside the float range becomes null instead of
                                        // being kept.
                                        value = doublePromptResult switch
                                        {
                                            < float.MinValue or > float.MaxValue => null,
                                            _ => doublePromptResult
                                        };

                                        break;
                                    }
                                case FieldType.Guid:
                                    value = PromptString(prompt);
                                    break;
                                case FieldType.Integer:
                                    // Integer fields use the int prompt with the domain bounds
                                    // when there is a range, and without bounds otherwise.
                                    value = isRangeValueDomain ? PromptShort(prompt, (int)rangeDomain.Min, (int)rangeDomain.Max) : PromptShort(prompt);
                                    break;
                                case FieldType.SmallInteger:
                                    // SmallInteger without a range falls back to the short bounds,
                                    // so the editor rejects values outside -32768 to 32767.
                                    value = isRangeValueDomain ? PromptShort(prompt, (int)rangeDomain.Min, (int)rangeDomain.Max) : PromptShort(prompt, short.MinValue, short.MaxValue);
                                    break;
                                case FieldType.OID:
                                    value = PromptString(prompt);
                                    break;
                                default:
                                    // Any other field type returns null at once without prompting.
                                    return null;
                            }

                            // Only a true result from CanParseValue counts as valid, and the raw
                            // answer is then replaced by its parsed form for the field type.
                            if (AfcField.CanParseValue(fieldType, value) == true)
                            {
                                value = AfcField.ParseValue(fieldType, value);
                                isValidValue = true;
                            }

                            // Range check on the parsed value: a value that is not IComparable, or
                            // lies below Min or above Max, is rejected and the loop asks again.
                            // Example: with bounds 1.0 and 10.0 on a double field, input 12.5
                            // compares above Max and is asked again.
                            if (isValidValue && isRangeValueDomain && Status != BufferStatus.Cancelled && value != null)
                            {
                                if (value is not IComparable comparableValue)
                                {
                                    isValidValue = false;
                                }
                                else if (comparableValue.CompareTo(rangeDomain.Min) < 0 || comparableValue.CompareTo(rangeDomain.Max) > 0)
                                {
                                    isValidValue = false;
                                }
                            }
                        }

                        break;
                    }
            }

            // After a cancelled nested prompt this returns the last prompt's result: null from the
            // number prompts, an empty string from PromptString.
            return value;
        }

        /// <summary>
        /// Prompts the user to show multiple separate entities, that match the feature class schema and count as a single feature.
        /// </summary>
        /// <param name="featureLayer">the schema form the layer</param>
        /// <param name="transaction">the open transaction</param>
        /// <param name="promptStatus">the status  of if the command ran or user cancelled</param>
        /// <returns>an enumerable of the groups of entities matching the schema of the layer</returns>
        /// <remarks>When entities do not have a group then just return them without doing any more querying against the database.</remarks>
        public IEnumerable<ObjectId> PromptFeatures(IFeatureSchema featureLayer, Transaction transaction, out PromptStatus promptStatus)
        {
            // Selection is delegated to PromptFeatureEntities. On any non-OK status the raw ids
            // are returned unchanged and no message is written.
            var entityIds = PromptFeatureEntities(featureLayer, out promptStatus).ToArray();

            if (promptStatus != PromptStatus.OK)
            {
                return entityIds;
            }

            // Entities in a group collapse to the group's id, added once at its first appearance;
            // ungrouped entities stand for themselves. Example: picks e1, e2 and e3 in group G
            // plus ungrouped e4 and e5 give [G, e4, e5], reported as 3 features from 5 entities.
            var groupIds = new List<ObjectId>();
            foreach (var entityId in entityIds)
            {
                var groupId = entityId.GetGroupId(transaction);
                if (groupId == ObjectId.Null)
                {
                    groupIds.Add(entityId);
                }
                else
                {
                    if (!groupIds.Contains(groupId))
                    {
                        groupIds.Add(groupId);
                    }
                }
            }

            // The format receives the feature count first and the entity count second.
            DisplayMessageService.CommandLineMessageService.WriteMessage(string.Format(Strings.FeatureLayer_FeaturesSelected, groupIds.Count, entityIds.Length));

            return groupIds;
        }

        /// <summary>
        /// Prompts the user to enter a value, using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="message">the message in the UI</param>
        /// <param name="lowerLimit">the lower limit of the integer</param>
        /// <param name="upperLimit">the upper limit of the integer</param>
        /// <param name="defaultValue">the default value</param>
        /// <param name="allowNegative">allow negative values</param>
        /// <param name="allowZero">allow zero values</param>
        /// <returns>the integer or null if the user cancels</returns>
        public int? PromptShort(string message, int? lowerLimit = null, int? upperLimit = null, int defaultValue = 0, bool allowNegative = true, bool allowZero = true)
        {
            // This prompts for and returns an int. A short range applies only when the caller
            // passes short bounds, as PromptFieldValue does for SmallInteger.
            if (Status == BufferStatus.Cancelled)
            {
                return null;
            }

            var promptOptions = new PromptIntegerOptions(message) { AllowNegative = allowNegative, AllowZero = allowZero, DefaultValue = defaultValue };

            // Limits are set only when given; the editor then rejects typed values outside them.
            if (lowerLimit.HasValue)
            {
                promptOptions.LowerLimit = lowerLimit.Value;
            }

            if (upperLimit.HasValue)
            {
                promptOptions.UpperLimit = upperLimit.Value;
            }

            var response = Active.Editor.GetInteger(promptOptions);

            if (response.Status == PromptStatus.OK)
            {
                return response.Value;
            }

            // Any non-OK status marks the helper cancelled.
            Status = BufferStatus.Cancelled;
            return null;
        }

        /// <summary>
        /// Prompts the user to select a feature sub-layer using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="message">the message in the UI</param>
        /// <param name="subLayers">the sub-layers</param>
        /// <returns>the feature sub-layer selected or null if not in the list</returns>
        public AfcSubLayer PromptFeatureSubLayer(string message, IReadOnlyList<AfcSubLayer> subLayers)
        {
            if (Status == BufferStatus.Cancelled)
            {
                return null;
            }
            var promptOptions = new PromptKeywordOptions(message) { AllowNone = false };

            // Empty and single lists behave as in PromptFeatureLayer, and the keywords are
            // SubLayerId values.
            if (!subLayers.Any())
            {
                return null;
            }

            if (subLayers.Count == 1)
            {
                return subLayers[0];
            }

            foreach (var subLayer in subLayers)
            {
                var displayValue = $"{subLayer.SubLayerId} - {subLayer.Name.SanitizeStringForPrompt()}";
                var keywordValue = $"{subLayer.SubLayerId}";
                promptOptions.Keywords.Add(keywordValue, keywordValue, displayValue);
            }

            var response = Active.Editor.GetKeywords(promptOptions);

            // A non-OK answer cancels the helper; an id with no matching sub-layer returns null
            // without setting Status.
            if (response.Status != PromptStatus.OK)
            {
                Status = BufferStatus.Cancelled;
                return null;
            }

            if (int.TryParse(response.StringResult, out var featureLayerId))
            {
                return subLayers.FirstOrDefault(f => f.SubLayerId == featureLayerId);
            }

            Status = BufferStatus.Cancelled;
            return null;
        }

        /// <summary>
        /// Prompts the user to select one from a list of valid keywords matching up with the same top level object
        /// </summary>
        /// <param name="message">the message to display to the user</param>
        /// <param name="options">the options to cast using T from the keywords</param>
        /// <typeparam name="T">the highest level object type to return</typeparam>
        /// <returns>the top level object of T</returns>
        public T PromptKeyword<T>(string message, IEnumerable<T> options)
        {
            if (Status == BufferStatus.Cancelled)
            {
                return default;
            }

            var promptOptions = new PromptKeywordOptions(message) { AllowNone = false };
            var i = 0;
            // Each key is the running index, a hyphen, then the option's text in lower case with
            // underscores turned into hyphens. The index prefix keeps keys unique, so ToDictionary
            // does not throw on options with equal text. Example: Top_Left and Top_Right become
            // "0-top-left" and "1-top-right".
            var dictionary = options.ToDictionary(x => $"{i++}-" + x.ToString().Replace("_", "-").ToLowerInvariant(), x => x);

            if (!dictionary.Any())
            {
                // No options return default(T) without setting Status.
                return default;
            }

            foreach (var key in dictionary.Keys)
            {
                // The key serves as global name, local name and display text.
                promptOptions.Keywords.Add(key, key, key);
            }

            if (dictionary.Count == 1)
            {
                // A single option is returned without prompting.
                return dictionary.FirstOrDefault().Value;
            }

            var keywordResponse = Active.Editor.GetKeywords(promptOptions);
            if (keywordResponse.Status == PromptStatus.OK)
            {
                // The typed keyword is matched against the keys by substring, and the first key
                // containing it wins.
                return dictionary.FirstOrDefault(pair => pair.Key.Contains(keywordResponse.StringResult)).Value;
            }

            Status = BufferStatus.Cancelled;
            return default;
        }
        public AfcLocator PromptLocator(string message, IReadOnlyList<AfcLocator> locators)
        {
            if (Status == BufferStatus.Cancelled)
            {
                return null;
            }

            var promptOptions = new PromptKeywordOptions(message) { AllowNone = false };

            if (!locators.Any())
            {
                return null;
            }

            if (locators.Count == 1)
            {
                return locators[0];
            }

            // Locators are numbered from 1 in list order, and the dictionary maps each number back
            // to its locator.
            var locatorKeywordDictionary = new Dictionary<int, AfcLocator>();
            var id = 0;

            foreach (var locator in locators)
            {
                locatorKeywordDictionary[++id] = locator;
            }

            foreach (var kvp in locatorKeywordDictionary)
            {
                var keywordValue = $"{kvp.Key}";
                var displayValue = $"{keywordValue} - {kvp.Value.Name.SanitizeStringForPrompt()}";
                promptOptions.Keywords.Add(keywordValue, keywordValue, displayValue);
            }

            var response = Active.Editor.GetKeywords(promptOptions);


            if (response.Status == PromptStatus.OK && int.TryParse(response.StringResult, out var locatorKeywordResponse))
            {
                // The parsed number can only be one of the offered keywords, so it indexes the
                // dictionary directly.
                return locatorKeywordDictionary[locatorKeywordResponse];
            }

            Status = BufferStatus.Cancelled;

            return null;
        }

        public AfcGeocodeResult PromptLocatorResults(string message, AfcGeocodeResults results)
        {
            if (Status == BufferStatus.Cancelled)
            {
                return null;
            }

            var promptOptions = new PromptKeywordOptions(message) { AllowNone = false };

            // No results give null, and a single result is returned without asking.
            if (!results.Values.Any())
            {
                return null;
            }

            if (results.Values.Count == 1)
            {
                return results.Values[0];
            }

            var resultsKeywordDictionary = new Dictionary<int, AfcGeocodeResult>();
            var id = 0;

            // Only the first nine results are offered, numbered 1 to 9, each shown with its label
            // and score.
            foreach (var result in results.Values.Take(9))
            {
                resultsKeywordDictionary[++id] = result;
            }

            foreach (var kvp in resultsKeywordDictionary)
            {
                var keywordValue = $"{kvp.Key}";
                var displayValue = $"{keywordValue} - {kvp.Value.Label.SanitizeStringForPrompt()}: {kvp.Value.Score}  ";
                promptOptions.Keywords.Add(keywordValue, keywordValue, displayValue);
            }


            var response = Active.Editor.GetKeywords(promptOptions);

            if (response.Status == PromptStatus.OK && int.TryParse(response.StringResult, out var resultKeywordResponse))
            {
                return resultsKeywordDictionary[resultKeywordResponse];
            }

            Status = BufferStatus.Cancelled;

            return null;
        }


        /// <summary>
        /// Prompts the user to select a map image layer using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="message">the message in the UI</param>
        /// <param name="imageLayers">the image layers</param>
        /// <returns>the feature layer selected or null if not in the list</returns>
        public IReadOnlyList<AfcWebImageLayer> PromptMapLayerOrAll(string message, IReadOnlyList<AfcWebImageLayer> imageLayers)
        {
            if (Status == BufferStatus.Cancelled)
            {
                return null;
            }

            var promptOptions = new PromptKeywordOptions(message) { AllowNone = false };

            if (!imageLayers.Any())
            {
                return new List<AfcWebImageLayer>();
            }

            if (imageLayers.Count == 1)
            {
                return new List<AfcWebImageLayer> { imageLayers[0] };
            }

            // Mirrors PromptFeatureLayerOrAll for web image layers: 0 means all, the other
            // keywords are LayerId values, and a chosen id yields a one-element list.
            promptOptions.Keywords.Add("0", "0", $"0 - {Strings.AddData_AllItems}");

            foreach (var imageLayer in imageLayers)
            {
                var displayValue = $"{imageLayer.LayerId.ToString()} - {imageLayer.Name.SanitizeStringForPrompt()}";
                var keywordValue = $"{imageLayer.LayerId.ToString()}";
                promptOptions.Keywords.Add(keywordValue, keywordValue, displayValue);
            }

            var response = Active.Editor.GetKeywords(promptOptions);

            if (response.Status != PromptStatus.OK)
            {
                // A non-OK answer marks the helper cancelled and returns an empty list.
                Status = BufferStatus.Cancelled;
                return new List<AfcWebImageLayer>
                    ();
            }

            if (int.TryParse(response.StringResult, out var imageLayerId))
            {
                if (imageLayerId == 0)
                {
                    return imageLayers;
                }

                IReadOnlyList<AfcWebImageLayer> list = new List<AfcWebImageLayer>
                {
                    imageLayers.FirstOrDefault(l => l.LayerId == imageLayerId)
                };
                return list;
            }

            Status = BufferStatus.Cancelled;
            return new List<AfcWebImageLayer>
                ();
        }

        /// <summary>
        /// Prompts the user to select a 3d position in the current drawing using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="message">the message in the UI</param>
        /// <returns>the 3d position or null if the user cancels</returns>
        public static Point3d? PromptPoint(string message)
        {
            // Static, so it ignores Status; the message gets a leading newline and a trailing
            // colon.
            var promptOptions = new PromptPointOptions("\n" + message + @": ");
            var response = Active.Editor.GetPoint(promptOptions);

            if (response.Status != PromptStatus.OK)
            {
                return null;
            }

            // GetPoint reports the point in the current UCS; transforming it by the UCS matrix
            // gives world coordinates.
            return response.Value.TransformBy(Active.Editor.CurrentUserCoordinateSystem);
        }

        /// <summary>
        /// Prompts the user to select a set of objects in the current drawing using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="filter">the selection filter</param>
        /// <returns>a collection of objects</returns>
        public IReadOnlyList<ObjectId> PromptSelectionSet(SelectionFilter filter = null)
        {
            var selection = Active.Editor.GetSelectionIds(SelectionOptions, filter, out var result).ToArray();

            if (result == PromptStatus.OK && selection.Any())
            {
                // A successful, non-empty selection becomes the implied (pick-first) selection;
                // the ids are returned whatever the status.
                Active.Editor.SetImpliedSelection(selection);
            }

            return selection;
        }

        /// <summary>
        /// Prompts the user to select a string value using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="message">the message in the UI</param>
        /// <param name="optionStrings">the strings to present</param>
        /// <returns>the string value the user has selected or null if the user cancels</returns>
        public string PromptSortedStringOptions(string message, IReadOnlyList<string> optionStrings)
        {
            if (optionStrings == null)
            {
                return null;
            }

            // A null list returns null without prompting; otherwise the options are sorted with
            // the default string comparer and offered.
            var sortedOptions = optionStrings.OrderBy(x => x).ToList();

            return PromptStringOptions(message, sortedOptions);
        }

        /// <summary>
        /// Prompts the user to select a string value using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="message">the message in the UI</param>
        /// <param name="allowSpaces">allow the entry to have spaces</param>
        /// <returns>the string value the user has selected or an empty string if the user cancels</returns>
        public string PromptString(string message, bool allowSpaces = false)
        {
            if (Status == BufferStatus.Cancelled)
            {
                // Returns an empty string, not null, when cancelled now or earlier, so callers
                // test for empty text.
                return string.Empty;
            }

            var promptStringOptions = new PromptStringOptions(message);

            // Without AllowSpaces, a space ends the entry just as Enter does.
            if (allowSpaces)
            {
                promptStringOptions.AllowSpaces = true;
            }

            var promptStringResult = Active.Editor.GetString(promptStringOptions);

            if (promptStringResult.Status == PromptStatus.OK)
            {
                return promptStringResult.StringResult;
            }

            Status = BufferStatus.Cancelled;
            return string.Empty;
        }

        /// <summary>
        /// Prompts the user to select a string value using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="message">the message in the UI</param>
        /// <param name="optionStrings">the strings to present</param>
        /// <returns>the string value the user has selected or null if the user cancels</returns>
        public string PromptStringOptions(string message, IReadOnlyList<string> optionStrings)
        {
            if (optionStrings == null)
            {
                return null;
            }

            // Each string becomes a keyword as given. A non-OK answer writes the cancelled line
            // but leaves Status alone.
            var promptOptions = new PromptKeywordOptions(@"") { Message = message };

            foreach (var optionString in optionStrings)
            {
                promptOptions.Keywords.Add(optionString);
            }

            promptOptions.AllowNone = false;

            var response = Active.Editor.GetKeywords(promptOptions);

            if (response.Status == PromptStatus.OK)
            {
                return response.StringResult;
            }

            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);

            return null;
        }

        /// <summary>
        /// Prompts the user to select a true or false value using pre-defined UI in AutoCad with cancel capabilities.
        /// </summary>
        /// <param name="message">the message in the UI</param>
        /// <returns>a boolean indicating the user's choice</returns>
        public bool? PromptTrueFalseCancel(string message)
        {
            if (Status == BufferStatus.Cancelled)
            {
                // Returns false when the helper was already cancelled but null when this prompt is
                // cancelled, and it never sets Status.
                return false;
            }

            var promptKeywordOptions = new PromptKeywordOptions(message);
            promptKeywordOptions.Keywords.Add(TrueKeywordName);
            promptKeywordOptions.Keywords.Add(FalseKeywordName);
            var response = Active.Editor.GetKeywords(promptKeywordOptions);

            if (response.Status != PromptStatus.OK)
            {
                return null;
            }

            return response.StringResult == TrueKeywordName;
        }

        /// <summary>
        /// Prompts the user to select a yes or no value using pre-defined UI in AutoCad.
        /// </summary>
        /// <param name="message">the message in the UI</param>
        /// <returns>a boolean indicating the user's choice</returns>
        public bool PromptYesNo(string message)
        {
            if (Status == BufferStatus.Cancelled)
            {
                // Cancel and No both give false, and Status is not changed.
                return false;
            }

            var promptKeywordOptions = new PromptKeywordOptions(message);
            promptKeywordOptions.Keywords.Add(YesKeywordName);
            promptKeywordOptions.Keywords.Add(NoKeywordName);
            var response = Active.Editor.GetKeywords(promptKeywordOptions);

            return response.Status == PromptStatus.OK && response.StringResult == YesKeywordName;
        }

        public bool PromptYesNoWithDefaultNo(string message)
        {
            if (Status == BufferStatus.Cancelled)
            {
                return false;
            }

            // A free string prompt rather than keywords, with No as its default; any answer
            // starting with Y in either case counts as yes. Example: "yes" or "Yup" give true,
            // while "n" or "maybe" give false.
            var options = new PromptStringOptions(message + "[Yes/No]")
            {
                DefaultValue = NoKeywordName
            };
            var response = Active.Editor.GetString(options);

            return response.Status == PromptStatus.OK && response.StringResult.StartsWith("Y", StringComparison.OrdinalIgnoreCase);
        }

        public void WriteMessage(string message)
        {
            // Null becomes an empty line, and a newline is always appended.
            Active.Editor.WriteMessage((message ?? string.Empty) + "\n");
        }

        /// <summary>
        /// Sends a blocking GET to the URL and reports whether the status code is in the 2xx range.
        /// Exceptions from sending are logged and reported as false, and the client created for
        /// this call is disposed in finally.
        /// </summary>
        internal static bool VerifyUrl(string url)
        {
            HttpClient client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, url);

            try
            {
                var response = client.Send(request);

                return response.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                e.LogDebug();
                return false;
            }
            finally
            {
                client?.Dispose();
            }
        }
        internal static bool VerifyUrl(Uri uri)
        {
            // Delegates through the string form of the Uri.
            return VerifyUrl(uri.ToString());
        }
        /// <summary>
        /// Offers the known portals numbered from 1. When supportAdd is true, it also offers a 0
        /// entry that asks for a new portal URL, tests it and adds it.
        /// </summary>
        internal async Task<AfcPortal> PromptPortal(string message, IReadOnlyList<AfcPortal> portals, bool supportAdd = true)
        {
            if (Status == BufferStatus.Cancelled)
            {
                return null;
            }

            var promptOptions = new PromptKeywordOptions(message) { AllowNone = false };

            // Only without the Add entry does an empty list yield null and a single portal return
            // without asking; with it, the menu shows even for zero portals.
            if (!supportAdd)
            {
                if (!portals.Any())
                {
                    return null;
                }

                if (portals.Count == 1)
                {
                    return portals[0];
                }
            }
            else
            {
                promptOptions.Keywords.Add("0", "0", $"0 - Add New");
            }

            var i = 1;

            foreach (var loginInfo in portals)
            {
                var displayValue = $"{i} - {loginInfo.Name.SanitizeStringForPrompt()}";
                var keywordValue = $"{i}";
                promptOptions.Keywords.Add(keywordValue, keywordValue, displayValue);
                i++;
            }

            var response = Active.Editor.GetKeywords(promptOptions);

            if (response.Status == PromptStatus.OK && int.TryParse(response.StringResult, out var featureLayerId))
            {
                // Numbers map to list positions minus one. Example: typing 2 returns portals[1].
                if (featureLayerId > 0)
                {
                    return portals[featureLayerId - 1];
                }

                // Choosing 0 asks for the URL; PromptString returns empty text on cancel, which is
                // treated as a cancel here.
                var url = PromptString(Strings.AddData_Url);

                if (string.IsNullOrWhiteSpace(url))
                {
                    Status = BufferStatus.Cancelled;
                    return null;
                }

                try
                {
                    // The typed URL passes through CorrectPortalUrl and must then form an absolute
                    // Uri. An invalid URL or a failed test writes a message and returns null
                    // without setting Status.
                    if (!Uri.TryCreate(PortalManager.CorrectPortalUrl(url), UriKind.Absolute, out var uriResult) || uriResult is null)
                    {
                        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.PortalSelector_Invalid_Url);
                        return null;
                    }

                    // The portal is tested before anything is added.
                    var testResult = await AfcSession.PortalManager.TestPortalAsync(uriResult);

                    if (testResult == false)
                    {
                        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.PortalSelector_Invalid_PortalUrl);
                        return null;
                    }

                    var result = AfcSession.PortalManager.AddPortalByUrl(uriResult);
                    // Echoes the new portal's URL, or an error line when AddPortalByUrl returned
                    // null.
                    DisplayMessageService.CommandLineMessageService.WriteMessage(result != null ? result.PortalUrl.AbsoluteUri : Strings.Error_PortalItem_UnableToCreate);

                    return result;
                }
                catch (Exception e)
                {
                    // Any exception during correction, testing or adding is logged and shown as a
                    // generic error.
                    e.LogDebug();
                    DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                    return null;
                }
            }

            Status = BufferStatus.Cancelled;
            return null;
        }

        /// <summary>
        /// Runs once per helper: it removes this helper from the shared count and, only when the
        /// count reaches zero, writes the given message or else a cancelled or finished line based
        /// on this helper's Status. Dispose passes no message, so the Status-based line is the one
        /// written.
        /// </summary>
        private void WriteSuccess(string successMessage = null)
        {
            if (_disposed)
            {
                return;
            }

            _refCount--;
            if (_refCount == 0)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(successMessage ?? (Status == BufferStatus.Cancelled ? Strings.Command_Cancelled : Strings.Command_Finished));
            }

            _disposed = true;
        }
    }
}
