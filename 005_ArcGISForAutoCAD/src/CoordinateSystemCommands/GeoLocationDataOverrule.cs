using System.Collections.Generic;
using ArcGISForAutoCAD.Document;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace ArcGISForAutoCAD.CoordinateSystemCommands;

/// <summary>
/// Overrule on GeoLocationData objects that pushes a changed drawing coordinate system into the
/// active map and vetoes write-opens while the map has web feature layers.
/// </summary>
public class GeoLocationDataOverrule : ObjectOverrule
{
    private static GeoLocationDataOverrule _instance;
    /// <summary>
    /// Captures the global overruling flag at construction so StopOverrule can restore it rather
    /// than forcing it off.
    /// </summary>
    private readonly bool _overruling;

    /// <summary>
    /// Last coordinate system seen per object, shared across instances; lets Close skip work when
    /// the value did not change.
    /// </summary>
    private static Dictionary<ObjectId, string> _knownValues;

    private GeoLocationDataOverrule()
    {
        _overruling = Overrule.Overruling;
        _knownValues = new Dictionary<ObjectId, string>();
    }

    public static GeoLocationDataOverrule Instance
    {
        get
        {
            if (_instance == null) _instance = new GeoLocationDataOverrule();

            return _instance;
        }
    }

    public override void Close(DBObject dbObject)
    {
        // Read before base.Close, while the object is still accessible; non-GeoLocationData
        // objects yield null and exit below.
        var coordinateSystem = (dbObject as GeoLocationData)?.CoordinateSystem;
        var database = dbObject.Database;
        // Must be called at the beginning so the file is in its expected state for our work later
        base.Close(dbObject);

        if (coordinateSystem == null)
            return;

        try
        {
            var doc = Common.Active.AfaDoc;
            // Don't update if the object is open in another document (like preview)
            if (doc?.AcadDocument?.Database != database)
                return;

            // Don't update if the coordinate system hasn't changed.
            // The Close overrule can happen when opening AND saving a file
            // and can result in double counting layer changes (undo once, marked as unsaved changes, etc).

            _knownValues.TryGetValue(dbObject.Id, out var knownCoordinateSystem);
            // A missing entry leaves knownCoordinateSystem null, so the first non-null value
            // always triggers an update.
            if (knownCoordinateSystem == coordinateSystem)
                return;

            // The map is updated before the known value is recorded, so if the update throws, the
            // next Close retries it.
            AutoCadCoordinateSystem.UpdateMapFromGeoDataXml(doc, coordinateSystem);
            _knownValues[dbObject.Id] = coordinateSystem;
        }
        catch (Exception)
        {
        }
    }

    public override bool IsApplicable(RXObject overruledSubject)
    {
        return overruledSubject as GeoLocationData != null;
    }

    public override void Open(DBObject dbObject, OpenMode mode)
    {
        // Without an active plugin document the open proceeds normally, with no veto and no
        // tracking.
        var doc = Common.Active.AfaDoc;
        if (doc == null)
        {
            base.Open(dbObject, mode);
            return;
        }

        // Don't update if the object is open in another document (like preview)
        if (doc.AcadDocument?.Database != dbObject.Database)
        {
            base.Open(dbObject, mode);
            return;
        }

        if (mode == OpenMode.ForWrite)
        {
            // Throwing here aborts the write-open, so the geolocation edit cannot happen while web
            // feature layers exist.
            if (doc.Map.HasWebFeatureLayers)
                throw new Exception((ErrorStatus) 335, Strings.Geolocation_Vetoed);

            // We can't use the Database's event system here because it is triggered before the new coordinate system is applied to the file (and thus is useless).
            // The only DB event that happens this late is save/sent, and we don't want to intercept that explicitly

            // Store known GeoLocationData coordinate systems here; at Close we can compare so we don't do extra work if this Open calls Close (which can happen)
            if (dbObject is GeoLocationData geoLocationData)
                _knownValues[dbObject.Id] = geoLocationData.CoordinateSystem;

            // Handle this last because we need to get the current values before setting the new values
            base.Open(dbObject, mode);
            return;
        }


        base.Open(dbObject, mode);
    }

    public void StartOverrule()
    {
        // Registers for the GeoLocationData class only; IsApplicable also filters to that type
        // once SetCustomFilter is on.
        AddOverrule(RXObject.GetClass(typeof(GeoLocationData)), this, false);
        Overruling = true;
        SetCustomFilter();
    }

    public void StopOverrule()
    {
        RemoveOverrule(RXObject.GetClass(typeof(GeoLocationData)), this);
        Overruling = _overruling;
    }
}
