/*
 * Builds a select-by-attributes dialog for one feature layer. The constructor loads the layer's
 * features into an in-memory DataTable. The user then builds a filter expression in SqlQuery by
 * inserting field names, operators and quoted unique values at the cursor. Verify and Apply both
 * run that expression through DataTable.Select. Apply combines the matched features with the
 * current selection according to SelectedMethodIndex, selects and zooms to the result, and raises
 * the refresh callback with the new list. Picking a field clears the unique-value list;
 * FindUniqueValues refills it from that field's column, and GoToQuery searches it by prefix.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Features;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Services;
using ArcGISForCad.UI.Common;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    internal class SelectByAttributesViewModel : Common.ViewModel
    {
        /// <summary>
        /// Document in which ApplyQuery selects and zooms to the resulting features.
        /// </summary>
        private readonly AfcDocument _afcDoc;
        /// <summary>
        /// Looked up from the current session on every access rather than cached.
        /// </summary>
        private static IFeatureLayerService FeatureLayerService => AfcSession.CurrentSession.FeatureLayerService;

        /// <summary>
        /// Current selection that ApplyQuery combines with; every completed Apply replaces it with
        /// its result, so repeated applies build on each other.
        /// </summary>
        private List<CadFeature> _selectedFeatures;
        /// <summary>
        /// Rows matched by the most recent ApplyQuery expression.
        /// </summary>
        private DataRow[] _foundRows;

        public IFeatureSchema CurrentFeatureSchema { get; }

        public InsensitiveComparisonString SelectedLayerName { get; }

        /// <summary>
        /// Starts as an empty table and stays empty if the constructor returns before building the
        /// feature table.
        /// </summary>
        private readonly DataTable _dataTable = new DataTable();

        /// <summary>
        /// Field names of the schema, in schema order, offered for insertion into the query.
        /// </summary>
        private ObservableCollection<InsensitiveComparisonString> _featureClassFields;
        public ObservableCollection<InsensitiveComparisonString> FeatureClassFields
        {
            get => _featureClassFields;
            set => Set(nameof(FeatureClassFields), ref _featureClassFields, value);
        }


        private InsensitiveComparisonString _selectedFeatureClassField;
        public InsensitiveComparisonString SelectedFeatureClassField
        {
            get => _selectedFeatureClassField;
            set
            {
                Set(nameof(SelectedFeatureClassField), ref _selectedFeatureClassField, value);
                if (_selectedFeatureClassField.Equals((string)value))
                {
                    // A new field makes any unique values listed for the previous field stale.
                    SelectedFeatureClassFieldChanged();
                }
            }
        }


        /// <summary>
        /// Caret position in the query text, supplied by the view; InsertSqlQuery clamps it to
        /// 0..SqlQuery.Length but never advances it past inserted text.
        /// </summary>
        private int _sqlQueryCursorIndex;
        public int SqlQueryCursorIndex
        {
            get => _sqlQueryCursorIndex;
            set
            {
                Set(nameof(SqlQueryCursorIndex), ref _sqlQueryCursorIndex, value);
            }
        }

        private string _sqlQuery;
        public string SqlQuery
        {
            // A null backing value becomes an empty string, so Insert and Length in InsertSqlQuery
            // never see null.
            get => _sqlQuery ?? (_sqlQuery = string.Empty);
            set
            {
                Set(nameof(SqlQuery), ref _sqlQuery, value);

                // Apply and Verify are enabled only for non-empty text; whitespace alone still
                // counts as non-empty.
                if (string.IsNullOrEmpty(_sqlQuery))
                {
                    CanApply = false;
                    CanVerify = false;
                }
                else
                {
                    CanApply = true;
                    CanVerify = true;
                }
            }
        }


        /// <summary>
        /// Distinct, sorted text values of the selected field, filled by FindUniqueValues.
        /// </summary>
        private ObservableCollection<string> _uniqueValues;
        public ObservableCollection<string> UniqueValues
        {
            get => _uniqueValues;
            set => Set(nameof(UniqueValues), ref _uniqueValues, value);
        }

        private string _selectedUniqueValue;
        public string SelectedUniqueValue
        {
            get => _selectedUniqueValue;
            set
            {
                Set(nameof(SelectedUniqueValue), ref _selectedUniqueValue, value);
            }
        }

        /// <summary>
        /// Prefix typed by the user to jump to a unique value; an empty prefix triggers no search.
        /// </summary>
        private string _goToQuery;
        public string GoToQuery
        {
            get => _goToQuery;
            set
            {
                Set(nameof(GoToQuery), ref _goToQuery, value);

                if (!string.IsNullOrEmpty(_goToQuery))
                {
                    GoToQueryChanged();
                }
            }
        }


        private ObservableCollection<string> _methods;
        public ObservableCollection<string> Methods
        {
            get => _methods;
            set => Set(nameof(Methods), ref _methods, value);
        }

        /// <summary>
        /// Index into Methods: 1 adds, 2 removes, 3 keeps only the intersection, and 0 or any other
        /// value starts a new selection.
        /// </summary>
        private int _selectedMethodIndex;
        public int SelectedMethodIndex
        {
            get => _selectedMethodIndex;
            set => Set(nameof(SelectedMethodIndex), ref _selectedMethodIndex, value);
        }


        private bool _canVerify;
        public bool CanVerify
        {
            get => _canVerify;
            set => Set(nameof(CanVerify), ref _canVerify, value);
        }

        private bool _canApply;
        public bool CanApply
        {
            get => _canApply;
            set => Set(nameof(CanApply), ref _canApply, value);
        }


        /// <summary>
        /// Enabled whenever a field is picked.
        /// </summary>
        private bool _canGetUniqueValues;
        public bool CanGetUniqueValues
        {
            get => _canGetUniqueValues;
            set => Set(nameof(CanGetUniqueValues), ref _canGetUniqueValues, value);
        }


        /// <summary>
        /// Enabled by FindUniqueValues and disabled again when the field changes.
        /// </summary>
        private bool _canListUniqueValues;
        public bool CanListUniqueValues
        {
            get => _canListUniqueValues;
            set => Set(nameof(CanListUniqueValues), ref _canListUniqueValues, value);
        }


        private bool _canGoTo;
        public bool CanGoTo
        {
            get => _canGoTo; 
            set => Set(nameof(CanGoTo), ref _canGoTo, value); 
        }

        /// <summary>
        /// Callback raised by ApplyQuery with an UpdateRowsEventArgs holding the new selection.
        /// </summary>
        private readonly EventHandler<EventArgs> UpdateAttributeTable;

        public SelectByAttributesViewModel(AfcDocument afcDoc, IFeatureSchema featureSchema, List<CadFeature> selectedFeatures, EventHandler<EventArgs> refreshAttributeTable)
        {
            // On a missing document or schema, only the message is shown; no fields are loaded and
            // no commands are registered.
            if (afcDoc == null || featureSchema == null)
            {
                MessageBox.Show(Strings.FeatureLayerCommand_NoFeatureLayerSpecified);
                return;
            }

            _afcDoc = afcDoc;
            // Keeps the caller's list as given. The fallback below replaces only the local
            // variable, so when no selection is passed, the table covers every feature of the
            // layer while the stored current selection stays null or empty.
            _selectedFeatures = selectedFeatures;
            CurrentFeatureSchema = featureSchema;

            SelectedLayerName = CreateDisplayName(featureSchema);
            FeatureClassFields = new ObservableCollection<InsensitiveComparisonString>();
            foreach (var featureClassField in featureSchema.Fields)
            {
                FeatureClassFields.Add(featureClassField.FieldName);
            }

            // With no incoming selection, every feature of the layer is queried instead.
            if (selectedFeatures == null || !selectedFeatures.Any())
            {
                selectedFeatures = new List<CadFeature>(FeatureLayerService.GetCadFeatures(afcDoc, CurrentFeatureSchema));
            }

            if (!selectedFeatures.Any())
            {
                MessageBox.Show(Strings.FeatureLayerCommand_NoFeaturesFound);
                return;
            }

            // One row per feature; ApplyQuery reads each row's feature object back from its
            // __CADFEATURE__ column.
            _dataTable = CadFeature.CreateDataTable(featureSchema, selectedFeatures);

            UpdateMethods();
            CanVerify = false;
            CanApply = false;

            // Keys under which the view binds its buttons; each operator command only inserts text
            // at the cursor.
            Commands.AddCommand("InsertFeatureClassField", new Action<object>(InsertFeatureClassField));
            Commands.AddCommand("InsertSelectedUniqueField", new Action<object>(InsertSelectedUniqueField));
            Commands.AddCommand("ApplyQuery", new Action<object>(ApplyQuery));
            Commands.AddCommand("VerifySqlStatement", new Action<object>(VerifySqlStatement));
            Commands.AddCommand("FindUniqueValues", new Action<object>(FindUniqueValues));
            Commands.AddCommand("EqualOperator", new Action<object>(EqualOperator));
            Commands.AddCommand("NotEqualOperator", new Action<object>(NotEqualOperator));
            Commands.AddCommand("LessThanOperator", new Action<object>(LessThanOperator));
            Commands.AddCommand("LessThanEqualOperator", new Action<object>(LessThanEqualOperator));
            Commands.AddCommand("GreaterThanOperator", new Action<object>(GreaterThanOperator));
            Commands.AddCommand("GreaterThanEqualOperator", new Action<object>(GreaterThanEqualOperator));
            Commands.AddCommand("IsOperator", new Action<object>(IsOperator));
            Commands.AddCommand("LikeOperator", new Action<object>(LikeOperator));
            Commands.AddCommand("NotOperator", new Action<object>(NotOperator));
            Commands.AddCommand("AndOperator", new Action<object>(AndOperator));
            Commands.AddCommand("Percent", new Action<object>(Percent));
            Commands.AddCommand("Parentheses", new Action<object>(Parentheses));
            Commands.AddCommand("OrOperator", new Action<object>(OrOperator));

            UpdateAttributeTable = refreshAttributeTable;
        }

        /// <summary>
        /// A subtype layer shows as parent and child name, for example subtype "Paved" under layer
        /// "Roads" gives "Roads/Paved"; any other schema uses its own Name.
        /// </summary>
        private static string CreateDisplayName(IFeatureSchema featureSchema)
        {
            if (!(featureSchema is AfcSubtypeLayer subLayer)) return featureSchema.Name;
            return $"{subLayer.Parent.Name}/{subLayer.Name}";
        }

        private void ApplyQuery(object obj)
        {
            if (string.IsNullOrEmpty(SqlQuery))
            {
                return;
            }
            try
            {
                // The expression uses DataColumn expression syntax, not database SQL. Syntax
                // errors show the parser's message; any other failure, such as an unknown column,
                // shows a generic error.
                _foundRows = _dataTable.Select(SqlQuery);
            }
            catch (SyntaxErrorException e)
            {
                MessageBox.Show(e.Message);
                return;
            }
            catch
            {
                MessageBox.Show(Strings.SelectByAttribute_QueryError);
                return;
            }

            // With no match, the selection, the map and the attribute table are all left
            // unchanged.
            if (_foundRows.Length == 0)
            {
                MessageBox.Show(Strings.Common_NoEntities);
                return;
            }

            // Works on a copy, so _selectedFeatures is replaced only after the chosen combination
            // finishes.
            var tempFeatures = new List<CadFeature>();

            if (_selectedFeatures != null && _selectedFeatures.Any())
            {
                tempFeatures.AddRange(_selectedFeatures);
            }

            // Example: with current selection {A,B,C} and matches {B,D}, a new selection gives
            // {B,D}, add gives {A,B,C,D}, remove gives {A,C}, and select-from-current gives {B}.
            switch (SelectedMethodIndex)
            {
                default:
                    tempFeatures.Clear();
                    for (var i = 0; i < _foundRows.Length; i++)
                    {
                        // Rows whose feature column holds no CadFeature are skipped.
                        if (!(_foundRows[i]["__CADFEATURE__"] is CadFeature feature)) continue;
                        tempFeatures.Add(feature);
                    }
                    break;
                case 1:
                    for (var i = 0; i < _foundRows.Length; i++)
                    {
                        if (!(_foundRows[i]["__CADFEATURE__"] is CadFeature feature)) continue;
                        // The Contains check stops a feature already selected from being added
                        // twice.
                        if (tempFeatures.Contains(feature)) continue;
                        tempFeatures.Add(feature);
                    }
                    break;
                case 2:
                    for (var i = 0; i < _foundRows.Length; i++)
                    {
                        // Once the working list is empty, the remaining rows cannot remove
                        // anything and are passed over.
                        if (tempFeatures.Any())
                        {
                            try
                            {
                                var foundRows = _foundRows[i]["__CADFEATURE__"] as CadFeature;
                                if (foundRows == null) continue;
                                if (tempFeatures.Contains(foundRows))
                                {
                                    // Removes only the first occurrence of the matched feature.
                                    tempFeatures.RemoveAt(tempFeatures.IndexOf(foundRows));
                                }
                            }
                            catch (InvalidCastException)
                            {
                                return;
                            }
                        }
                    }
                    break;
                case 3:
                    // Keeps only matches that were already selected; an empty current selection
                    // yields an empty result.
                    var tempSelectedFeatures = new List<CadFeature>();
                    if (tempFeatures.Any())
                    {
                        for (var i = 0; i < tempFeatures.Count; i++)
                        {
                            tempSelectedFeatures.Add(tempFeatures[i]);
                        }

                        tempFeatures.Clear();

                        for (var i = 0; i < _foundRows.Length; i++)
                        {
                            try
                            {
                                var foundRow = _foundRows[i]["__CADFEATURE__"] as CadFeature;
                                if (foundRow == null) continue;
                                if (tempSelectedFeatures.Contains(foundRow))
                                {
                                    tempFeatures.Add(foundRow);
                                }
                            }
                            catch (InvalidCastException)
                            {
                                return;
                            }
                        }
                    }
                    break;
            }

            // Even an empty result becomes the current selection, so the next add or intersect
            // starts from it.
            _selectedFeatures = tempFeatures;

            // Zooming happens only for a non-empty result. The callback still fires with an empty
            // list, so the attribute table can clear.
            if (tempFeatures.Any())
            {
                FeatureLayerService?.SelectAndZoomFeatures(_afcDoc, tempFeatures);
            }

            UpdateAttributeTable?.Invoke(this, new UpdateRowsEventArgs { SelectedFeatures = tempFeatures });
        }

        /// <summary>
        /// Inserts text at the clamped caret position. Example: query "A = 1" (length 5) with caret
        /// 9 clamps to 5, so the text is appended at the end.
        /// </summary>
        private void InsertSqlQuery(string insertText)
        {
            if (string.IsNullOrEmpty(insertText))
            {
                return;
            }

            if (SqlQueryCursorIndex < 0)
            {
                SqlQueryCursorIndex = 0;
            }
            if (SqlQueryCursorIndex > SqlQuery.Length)
            {
                SqlQueryCursorIndex = SqlQuery.Length;
            }

            SqlQuery = SqlQuery.Insert(SqlQueryCursorIndex, insertText);
        }

        private void InsertFeatureClassField(object obj)
        {
            if (SelectedFeatureClassField == null)
            {
                return;
            }
            // The trailing space separates the field name from the operator that follows.
            InsertSqlQuery(SelectedFeatureClassField + " ");
        }

        private void EqualOperator(object obj)
        {
            const string text = " = ";
            InsertSqlQuery(text);
        }

        private void IsOperator(object obj)
        {
            const string text = " IS ";
            InsertSqlQuery(text);
        }

        private void LessThanOperator(object obj)
        {
            const string text = " < ";
            InsertSqlQuery(text);
        }

        private void LessThanEqualOperator(object obj)
        {
            const string text = " <= ";
            InsertSqlQuery(text);
        }

        private void GreaterThanOperator(object obj)
        {
            const string text = " > ";
            InsertSqlQuery(text);
        }

        private void GreaterThanEqualOperator(object obj)
        {
            const string text = " >= ";
            InsertSqlQuery(text);
        }

        private void LikeOperator(object obj)
        {
            const string text = " LIKE ";
            InsertSqlQuery(text);
        }

        private void NotOperator(object obj)
        {
            const string text = " NOT ";
            InsertSqlQuery(text);
        }

        private void NotEqualOperator(object obj)
        {
            const string text = " <> ";
            InsertSqlQuery(text);
        }

        private void OrOperator(object obj)
        {
            const string text = " OR ";
            InsertSqlQuery(text);
        }

        private void AndOperator(object obj)
        {
            const string text = " AND ";
            InsertSqlQuery(text);
        }

        private void Parentheses(object obj)
        {
            // Inserts both parentheses together; the caret is not moved between them.
            const string text = " () ";
            InsertSqlQuery(text);
        }

        private void Percent(object obj)
        {
            const string text = " % ";
            InsertSqlQuery(text);
        }

        private void InsertSelectedUniqueField(object obj)
        {
            if (string.IsNullOrEmpty(SelectedUniqueValue))
            {
                return;
            }

            // Doubles embedded single quotes so the value stays one string literal, for example
            // O'Brien becomes 'O''Brien'.
            InsertSqlQuery("'" + SelectedUniqueValue.Replace("'", "''") + "'");
        }

        private void FindUniqueValues(object obj)
        {
            try
            {
                // The list is cleared and the list and go-to controls are enabled before any early
                // return below, so an invalid field leaves them enabled with an empty list.
                ClearUniqueValues();
                CanListUniqueValues = true;
                CanGoTo = true;
                if (SelectedFeatureClassField == null) 
                    return;

                if(_dataTable.Rows.Count == 0)
                {
                    MessageBox.Show(Strings.Common_NoEntities);
                    return;
                }
                
                // If the field has no column in the feature table, nothing is listed.
                if (!_dataTable.Columns.Contains(SelectedFeatureClassField)) 
                    return;
                    
                var uniqueValuesList = new List<string>();
                var index = _dataTable.Columns.IndexOf(SelectedFeatureClassField);

                for (var i = 0; i < _dataTable.Rows.Count; i++)
                {
                    // Values that are not IConvertible are skipped; DBNull converts to empty text
                    // and is dropped by the next check.
                    if (!(_dataTable.Rows[i][index] is IConvertible value))
                        continue;

                    // Invariant culture keeps the text independent of the user's locale, for
                    // example 1.5 is listed as "1.5" rather than "1,5".
                    var str = value.ToString(CultureInfo.InvariantCulture);
                    if (string.IsNullOrEmpty(str))
                        continue;

                    if (!uniqueValuesList.Contains(str))
                        uniqueValuesList.Add(str);
                }

                // Sorting compares text, not numbers, so "10" is placed before "9".
                uniqueValuesList.Sort();

                // Values are appended to the existing collection when there is one, so bindings
                // keep the same instance.
                if (UniqueValues == null)
                {
                    UniqueValues = new ObservableCollection<string>();
                }

                foreach (var s in uniqueValuesList.Where(t => !string.IsNullOrEmpty(t)))
                {
                    UniqueValues.Add(s);
                }
            }
            catch (Exception)
            {
            }
        }

        private void VerifySqlStatement(object obj)
        {
            try
            {
                // The result is discarded; running Select against the real table also catches
                // references to columns that do not exist.
                _dataTable.Select(SqlQuery);
                MessageBox.Show(Strings.SelectByAttributes_ExpressionVerified);
            }
            catch (SyntaxErrorException ex)
            {
                MessageBox.Show($"{Strings.SelectByAttributes_ExpressionNotVerified}\n{ex.Message}");
            }
            catch
            {
                MessageBox.Show(Strings.SelectByAttributes_ExpressionNotVerified);
            }
        }

        /// <summary>
        /// The order of these entries must match the case numbers in ApplyQuery's switch on
        /// SelectedMethodIndex.
        /// </summary>
        private void UpdateMethods()
        {
            Methods = new ObservableCollection<string>
            {
                Strings.SelectByAttribute_CreateNewSelection,
                Strings.SelectByAttribute_AddToCurrentSelection,
                Strings.SelectByAttribute_RemoveFromCurrentSelection,
                Strings.SelectByAttribute_SelectFromCurrentSelection,
            };
        }

        private void ClearUniqueValues()
        {
            if (UniqueValues == null)
            {
                return;
            }

            if (UniqueValues.Count > 0)
            {
                UniqueValues.Clear();
            }
        }

        /// <summary>
        /// The loop does not stop at the first match, so the last match in list order wins.
        /// Example: with "Oak" and "Oakland" and prefix "Oa", "Oakland" is selected; the match is
        /// ordinal and case-sensitive.
        /// </summary>
        private void GoToQueryChanged()
        {
            if (UniqueValues == null)
            {
                return;
            }

            foreach (var val in UniqueValues)
            {
                if (!val.StartsWith(GoToQuery, StringComparison.Ordinal)) 
                    continue;

                SelectedUniqueValue = val;
            }
        }

        /// <summary>
        /// Enables fetching for the new field and hides the old values until FindUniqueValues runs
        /// again.
        /// </summary>
        private void SelectedFeatureClassFieldChanged()
        {
            CanGetUniqueValues = true;
            ClearUniqueValues();
            CanListUniqueValues = false;
            CanGoTo = false;
        }
    }

    /// <summary>
    /// Carries the list that ApplyQuery also stored as its current selection.
    /// </summary>
    public class UpdateRowsEventArgs : EventArgs
    {
        public List<CadFeature> SelectedFeatures { get; set; }
    }
}
