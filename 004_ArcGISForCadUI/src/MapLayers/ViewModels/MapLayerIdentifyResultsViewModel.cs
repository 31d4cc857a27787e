/*
 * Turns identify results into one DataTable per layer name, shown one at a time by choosing
 * SelectedKey. Results are grouped by LayerName; the first group's table is built synchronously
 * and shown at once. The other tables are built on a background task and added to _tables under a
 * lock that the SelectedKey setter also takes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ArcGISForCad.Document;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.Common;

namespace ArcGISForCad.UI.MapLayers.ViewModels;

public class MapLayerIdentifyResultsViewModel : ViewModel
{
    #region Private Fields

    /// <summary>
    /// Shared with the background task, so every read and write goes through lock(_tables).
    /// </summary>
    private readonly Dictionary<string, DataTable> _tables;

    private DataTable _resultDataTable;

    private string _selectedKey;

    #endregion Private Fields

    #region Constructors

    public MapLayerIdentifyResultsViewModel(MapIdentifyResults results)
    {
        LayerName = results.LayerName;
        // ToLookup keeps groups in order of first appearance, so Keys[0] is the layer of the first
        // result; at least one result is required, since with none Keys[0] throws.
        var grouping = results.Values.ToLookup(x => x.LayerName);

        var results_keys = new Dictionary<string, List<Dictionary<string, string>>>(grouping.Count);
        foreach (var group in grouping)
        {
            results_keys.Add(group.Key,
                group.ToList()
                    .Select(w => w.Attributes)
                    .ToList());
        }

        Keys = new List<string>(grouping.Select(x => x.Key));


        // setup data tables
        _tables = new Dictionary<string, DataTable>()
        {
            { Keys[0], CreateTable(Keys[0], results_keys.First().Value) }
        };

        ResultDataTable = _tables[Keys[0]];
        SelectedKey = Keys[0];

        _ = Task.Run(() =>
        {
            foreach (var key in Keys.Skip(1))
            {
                var table = CreateTable(key, results_keys[key]);
                lock (_tables)
                {
                    _tables.Add(key, table);
                }
            }
        });
    }

    #endregion Constructors

    #region Public Properties

    public List<string> Keys { get; }

    public string LayerName { get; }

    public DataTable ResultDataTable
    {
        get => _resultDataTable;
        set => Set(nameof(ResultDataTable), ref _resultDataTable, value);
    }


    public string SelectedKey
    {
        get => _selectedKey;
        set
        {
            // A key whose table has not been built yet leaves ResultDataTable showing the previous
            // table, and setting that same key again returns here without another lookup.
            if (!Set(nameof(SelectedKey), ref _selectedKey, value)) return;
            DataTable table;
            bool found;
            lock (_tables)
            {
                found = _tables.TryGetValue(SelectedKey, out table);
            }
            if (found)
            {
                ResultDataTable = table;
            }
        }
    }

    public string Title => Strings.Identify_Title;

    #endregion Public Properties

    #region Private Methods

    private DataTable CreateTable(string layerName, List<Dictionary<string, string>> rowPayloads)
    {
        var dt = new DataTable(layerName);
        // Columns are the union of keys across all rows, each added once: rows with keys {A,B} and
        // {B,C} give columns A, B and C.
        var columnNames = new HashSet<string>();
        foreach (var rowPayload in rowPayloads)
        {
            foreach (var key in rowPayload.Keys)
            {
                columnNames.Add(key);
            }
        }

        foreach (var columnName in columnNames)
        {
            // Columns are read-only and allow repeated values across rows.
            dt.Columns.Add(new DataColumn
            {
                ColumnName = columnName, ReadOnly = true, Unique = false
            });
        }

        // set dataset as wrapper for datatable
        var ds = new DataSet();
        ds.Tables.Add(dt);
        foreach (var rowPayload in rowPayloads)
        {
            var row = dt.NewRow();
            // Values are placed by column name; a column missing from a row keeps its default
            // value.
            row.ItemArray = dt.Columns.Cast<DataColumn>()
                .Select(c => rowPayload.TryGetValue(c.ColumnName, out var v) ? (object)v : null)
                .ToArray();
            dt.Rows.Add(row);
        }

        return dt;
    }

    #endregion Private Methods
}
