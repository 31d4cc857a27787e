/*
 * Implements the same ArcGISForAutoCADAPI operations by invoking registered AutoLISP functions
 * through Application.Invoke instead of a .NET binding. Each call packs the function name and then
 * its arguments into a ResultBuffer, and each reply is a ResultBuffer that is checked for null or
 * nil before its typed values are read. Layer queries use the same chain: a name list from
 * GetDocumentFeatureLayerNames, then one GetLayer round trip per name. ImportSchema is the
 * exception: it runs a command-line command rather than a LISP function.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static IndoorsForAutoCAD.Common.CADLISPExtension;

namespace IndoorsForAutoCAD.Common
{
    public class AFA_LISPWrapper : ArcGISForAutoCADAPI
    {
        public AFA_LISPWrapper() { }

        public override List<string> GetDocumentFeatureLayerNames()
        {
            var layerNames = new List<string>();
            // The first text value names the LISP function to run; this call passes no arguments.
            var names = Application.Invoke(new ResultBuffer(new TypedValue((short)LispDataType.Text, "esri_docFeatureLayer_names")));

            if (names == null || names.IsNil())
            {
                return layerNames;
            }

            var enumerator = names.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // Only text entries are kept, so list markers and other typed values in the reply
                // are ignored; the names are then sorted before returning.
                if (enumerator.Current.TypeCode.Equals((short)LispDataType.Text)) 
                    layerNames.Add(enumerator.Current.Value.ToString());
            }
            layerNames.Sort();
            return layerNames;
        }

        public override string AddNewDocumentFeatureLayer(string featureLayername, GeometryType geometryType, List<string> cadLayerNames)
        {
            var rb = new ResultBuffer();
            rb.AddLispString("esri_docfeaturelayer_add");
            rb.AddLispString(featureLayername);
            rb.AddLispListBegin();
            // The options go as a LISP association list of dotted pairs: the geometry type by enum
            // name and the layer filter as a comma-joined string. Aggregate throws on an empty
            // cadLayerNames.
            rb.AddDottedPair(LispDataType.Text, GeometryTypeString, LispDataType.Text, Enum.GetName(typeof(GeometryType), geometryType));
            var layerNames = cadLayerNames.Aggregate((a, x) => a + "," + x);
            rb.AddDottedPair(LispDataType.Text, LayerFilterString, LispDataType.Text, layerNames);
            rb.AddLispListEnd();
            var featureLayer = Application.Invoke(rb);
            if (featureLayer == null || featureLayer.IsNil())
            {
                return null;
            }
            // The first text value in the reply is taken as the created layer's name; a reply with
            // no text yields null.
            var enumerator = featureLayer.GetEnumerator();
            while (enumerator.MoveNext())
            {
                if (enumerator.Current.TypeCode.Equals((short)LispDataType.Text))
                    return enumerator.Current.Value.ToString();
            }
            return null;
        }

        public override List<string> GetPolylineDocumentFeatureLayers()
        {
            return GetDocumentFeatureLayers(GeometryType.Polyline);
        }

        public override List<string> GetAnnotationLayers()
        {
            var layerNames = GetDocumentFeatureLayerNames();

            var l = new List<string>();

            foreach (var item in layerNames)
            {
                var layer = GetLayer(item);

                if (layer != null && (layer.Value.GeometryType == GeometryType.Annotation || layer.Value.GeometryType == GeometryType.Point))
                {
                    l.Add(item);
                }
            }
            return l;
        }

        public override List<string> GetDocumentFeatureLayers(GeometryType geometryType)
        {
            var layerNames = GetDocumentFeatureLayerNames();

            var l = new List<string>();

            foreach (var item in layerNames)
            {
                var layer = GetLayer(item);

                if (layer.HasValue && layer.Value.GeometryType == geometryType)
                {
                    l.Add(item);
                }
            }
            return l;
        }

        public override FeatureLayer? GetLayer(string layerName)
        {
            var rb = new ResultBuffer(new TypedValue((short)LispDataType.Text, "esri_featurelayer_get"));
            rb.AddLispString(layerName);
            var result = Application.Invoke(rb);
            if (result == null || result.IsNil()) { return null; }
            var resultDictionary = result.ToDictionary();
            // Only Name and GeometryType are read from the reply, so TypeField and
            // FeatureLayerType stay at their defaults; Enum.Parse throws if the geometry text is
            // not a GeometryType member name.
            var layer = new FeatureLayer() { Name= resultDictionary[NameString].ToString(), GeometryType = (GeometryType)Enum.Parse(typeof(GeometryType), resultDictionary[GeometryTypeString].ToString()) };
            return layer;
        }

        public override CompositeCondition GetFilterExpression(string layerName)
        {
            // A null or empty name returns null before any LISP call is made.
            if(string.IsNullOrEmpty(layerName)) { return null; }

            var rb = new ResultBuffer(new TypedValue((short)LispDataType.Text, "esri_docfeaturelayer_getquery"));
            rb.AddLispString(layerName);
            var result = Application.Invoke(rb);
            if (result == null || result.IsNil()) { return null; }

            var filterBuffer = result.AsArray();
            var andCondition = new AndCondition();
            foreach(var typedValue in filterBuffer)
            {
                // List begin and end markers only frame the reply and carry no condition, so they
                // are skipped; each remaining value becomes an equality condition keyed by its
                // type code as text, joined under AND.
                if(typedValue.TypeCode == (short)LispDataType.ListBegin || typedValue.TypeCode == (short)LispDataType.ListEnd) { continue; }
                andCondition.AddCondition(new(typedValue.TypeCode.ToString(), typedValue.Value.ToString(), Comparison.Equal));
            }
            return andCondition;
        }

        public override bool SetFilterExpression(string layerName, List<string> layerNames)
        {
            var layers = layerNames.Aggregate((a, x) => a + "," + x);
            var condition = new Condition("8", layers, Comparison.Equal);
            var rb = new ResultBuffer(new TypedValue((short)LispDataType.Text, "esri_docfeaturelayer_setquery"));
            rb.AddLispString(layerName);
            rb.AddLispListBegin();
            // The filter is sent as a one-element list holding group code 8, the DXF layer-name
            // code, paired with the comma-joined layer names, e.g. (8 . "Walls,Doors").
            rb.AddTypedValue(new TypedValue(8, layers));
            rb.AddLispListEnd();
            var result = Application.Invoke(rb);
            if (result == null || result.IsNil()) { return false; }
            var enumerator = result.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // Success means any reply value whose text reads True, compared without regard to
                // case; a reply with no such value yields false.
                if (enumerator.Current.Value.ToString().Equals("True", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public override string RenameDocumentFeatureLayer(string featureLayername, string newName)
        {
            var rb = new ResultBuffer();
            rb.AddLispString("esri_docfeaturelayer_rename");
            rb.AddLispString(featureLayername);
            rb.AddLispString(newName);
            var featureLayer = Application.Invoke(rb);
            if (featureLayer == null || featureLayer.IsNil())
            {
                return null;
            }
            var enumerator = featureLayer.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // As with adding, the first text value in the reply is taken as the resulting
                // layer name.
                if (enumerator.Current.TypeCode.Equals((short)LispDataType.Text))
                    return enumerator.Current.Value.ToString();
            }
            return null;
        }

        public override GeometryType GetGeometryType(string layerName)
        {
            var layer = GetLayer(layerName);

            if(layer == null)
            {
                throw new InvalidOperationException();
            }

            return layer.Value.GeometryType;
        }

        public override Task<bool> ImportSchema(string path)
        {
            try
            {
                // The command runs through the editor with the schema path as its argument. Any
                // exception is turned into false rather than thrown, and the returned task is
                // already completed.
                Active.Document.Editor.Command("_.-esri_importschema", path);
            }
            catch
            {
                return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }
    }
}
