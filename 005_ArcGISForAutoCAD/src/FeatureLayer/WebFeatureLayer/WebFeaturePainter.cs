/*
 * Turns web feature layer features into AutoCAD drawing objects inside a transaction the caller
 * supplies. PaintGeometries chooses a path from the layer's geometry type. Points go through
 * DrawPoints, which picks a block reference, a Civil 3D COGO point or a plain DBPoint for each
 * feature. Polylines and polygons go through Draw<T>, which adds either one entity or a group of
 * entities. Each drawn object gets its recognised attributes through WriteAttributes, and
 * successful records build up in PaintedFeatures across calls. DefaultSymbol is read without a
 * null check on the point path, so it must be set before points are painted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.FeatureLayer.Tracker;
using ArcGISForCad.Common;
using ArcGISForCad.CommonData;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Rest.Dataset;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using Polyline = ArcGISForCad.CommonData.Polyline;

namespace ArcGISForAutoCAD.FeatureLayer.WebFeatureLayer
{
	internal sealed class WebFeaturePainter
	{
		private readonly AfaDocument _afaDocument;
		private readonly bool _useGeographicRotation;
		private readonly GeometryType _geometryType;
		private readonly IFeatureSchema _featureSchema;
		private readonly IReadOnlyDictionary<string, IAfcField> _fields;
		private readonly ProgressMeter _acadProgressMeter;
		private readonly string _objectIdFieldName;
		/// <summary>
		/// Collects records across all PaintGeometries calls; records that are equal under
		/// WebFeatureRecord's equality are stored once.
		/// </summary>
		private readonly HashSet<WebFeatureRecord> _paintedFeatures = new HashSet<WebFeatureRecord>();

		public WebFeaturePainter(AfcWebFeatureLayer featureLayer, AfaDocument afaDocument, ProgressMeter meter)
		{
			_geometryType = ((AfcFeatureLayer)featureLayer).GeometryType;
			_afaDocument = afaDocument;
			_featureSchema = featureLayer;
			_objectIdFieldName = featureLayer.OID;
			// Keys are the plain field-name strings, so later lookups are case-sensitive;
			// ToDictionary throws if two fields share a name.
			_fields = ((AfcFeatureLayer)featureLayer)
				.Fields
				.ToDictionary(f => f.FieldName.ToString(), f => f);
			_acadProgressMeter = meter;
			_useGeographicRotation = featureLayer.UseGeographicRotation;

			// Only the layer's rotation field default is switched here; per-feature rotation
			// values are converted later, just before points are drawn.
			if (_useGeographicRotation)
			{
				featureLayer.AdjustRotationFieldDefaultToArithmetic();
			}
		}

		public AfaFeatureLayerSymbol DefaultSymbol { get; set; }

		public IReadOnlyCollection<WebFeatureRecord> PaintedFeatures
		{
			get { return _paintedFeatures; }
		}

		internal void PaintGeometries(IEnumerable<Feature> geometries,
		  IReadOnlyDictionary<long, AfaTrackedSymbol> originalSymbolCache, Transaction transaction)
		{
			var database = _afaDocument.AcadDocument.Database;
			// Any geometry type other than point, polyline or polygon yields an empty set, so
			// nothing is drawn for it.
			var paintedFeatures = _geometryType == GeometryType.Point
				? DrawPoints(geometries, database, originalSymbolCache, transaction)
				: _geometryType == GeometryType.Polyline
				  ? Draw<Polyline>(geometries, database, originalSymbolCache, transaction)
				  : _geometryType == GeometryType.Polygon
					? Draw<global::ArcGISForCad.CommonData.Polygon>(
					  geometries, database, originalSymbolCache, transaction)
					  : new HashSet<WebFeatureRecord>();
			// UnionWith adds these results to those of earlier calls rather than replacing them.
			_paintedFeatures.UnionWith(paintedFeatures);
		}

		/// <summary>
		/// Adds each non-null entity to model space, collects them in a group with a random name,
		/// and stores the group in the group dictionary under another random key. Attributes are
		/// written to the group's id, not to its member entities.
		/// </summary>
		private WebFeatureRecord AppendGroup(IEnumerable<Entity> entities, AfaSymbolTypeEnum symbolType,
		  ObjectId symbolObjectId, long featureId, Dictionary<string, IConvertible> featureAttributes,
		  Database database, Transaction transaction)
		{
			var ms = database.GetModelSpace(transaction, true);
			var group = new Group(Randomization.RandomAlphaNumericString(), true);
			var dict = (DBDictionary)transaction.GetObject(database.GroupDictionaryId, OpenMode.ForWrite);

			// Returns before any entity is added, so nothing is left in model space when the group
			// dictionary is unavailable.
			if (dict == null)
			{
				return WebFeatureRecord.Empty;
			}

			foreach (var entity in entities)
			{
				if (entity == null)
					continue;
				var objId = ms.AppendEntity(entity);
				transaction.AddNewlyCreatedDBObject(entity, true);

				group.Append(objId);
			}

			var result = dict.SetAt(Randomization.RandomAlphaNumericString(), group, transaction);

			// result is the group's id; both the attributes and the returned record point to it.
			WriteAttributes(result, featureAttributes, transaction);

			return new WebFeatureRecord(result, featureId);
		}

		private HashSet<WebFeatureRecord> Draw<T>(
		  IEnumerable<Feature> geometries, Database db,
		  IReadOnlyDictionary<long, AfaTrackedSymbol> originalSymbolCache, Transaction transaction)
		  where T : Multipart
		{
			// Features whose geometry is not Multipart are skipped before the object-id attribute
			// is read. Empty results (id -1 or a bad ObjectId) are filtered out, so only drawn
			// features reach the set.
			return new HashSet<WebFeatureRecord>(
				geometries.Where(tuple => tuple.Geometry is Multipart)
				  .Select(multipart =>
				  {
					  // Parsed with the invariant culture, so an OID attribute of 42 becomes "42"
					  // and then 42L; a missing or non-numeric value throws and aborts the whole
					  // painting call.
					  var currentFeatureId = long.Parse(multipart.Attributes
								 [_objectIdFieldName].ToString((IFormatProvider)CultureInfo.InvariantCulture));
					  return Draw<T>(multipart, currentFeatureId, db, originalSymbolCache, transaction);
				  })
				  .Where(item => item.GisFeatureId != -1 && item.ObjectId.IsGood())
				  .Distinct());
		}

		private WebFeatureRecord Draw<T>(Feature feature, long featureId, Database database,
		  IReadOnlyDictionary<long, AfaTrackedSymbol> originalSymbolCache, Transaction transaction)
		  where T : Multipart
		{
			if (!(feature.Geometry is Multipart geometry))
			{
				return WebFeatureRecord.Empty;
			}

			var ms = database.GetModelSpace(transaction, true);
			// The type argument has only one effect: asking for Polygon sets the flag passed to
			// ToAutoCadGeometry.
			var convertToPoly = typeof(T) == typeof(global::ArcGISForCad.CommonData.Polygon);
			var symbolType = AfaSymbolTypeEnum.Automatic;
			var associatedObjectId = ObjectId.Null;

			// A cached symbol replaces the defaults only for the group path; the single-entity
			// path does not use these values.
			if (originalSymbolCache.ContainsKey(featureId))
			{
				symbolType = originalSymbolCache[featureId].SymbolType;
				associatedObjectId = originalSymbolCache[featureId].AssociatedObjectId;
			}

			var acadGeoNtities = geometry.ToAutoCadGeometry(convertToPoly);

			// Zero entities gives Empty, which the caller drops. One entity goes straight into
			// model space. More than one is wrapped in a group, so a feature made of three parts
			// becomes one group record. In every drawn case the progress meter advances once per
			// feature, not once per entity.
			switch (acadGeoNtities.Count)
			{
				case 0: // no geometry
					return WebFeatureRecord.Empty;

				case 1:
					var objId = ms.AppendEntity(acadGeoNtities[0]);
					transaction.AddNewlyCreatedDBObject(acadGeoNtities[0], true);
					WriteAttributes(objId, feature.Attributes, transaction);
					_acadProgressMeter?.MeterProgressUpdate();
					return new WebFeatureRecord(objId, featureId);

				default:
					_acadProgressMeter?.MeterProgressUpdate();
					return AppendGroup(
					  acadGeoNtities, symbolType, associatedObjectId, featureId, feature.Attributes,
					  database, transaction);
			}
		}

		private static ObjectId PlaceBlockReference(
		  Database database, Point3d position, ObjectId blockTableRecordId, Transaction transaction)
		{
			// Returns ObjectId.Null when the id does not open as a BlockTableRecord, which tells
			// the caller to fall back.
			var btr = transaction.GetObjectAs<BlockTableRecord>(blockTableRecordId, OpenMode.ForRead);

			return btr != null
			  ? EntityUtilities.CreateBlockReference(database, position, btr, null, null, transaction)
			  : ObjectId.Null;
		}

		private WebFeatureRecord DrawBlockReference(
		  Feature feature, long featureId, ObjectId blockTableRecordId, Database database,
		  Transaction transaction)
		{
			// A null id, an id that is not a block definition, or a failed placement all fall back
			// to a plain DBPoint, so the point is still drawn. Only a non-MapPoint geometry gives
			// Empty.
			if (blockTableRecordId.IsNull)
			{
				return DrawPoint(feature, featureId, database, transaction);
			}

			if (!(feature.Geometry is MapPoint geometry))
			{
				return WebFeatureRecord.Empty;
			}

			var blockTableRecord = transaction.GetObjectAs<BlockTableRecord>(blockTableRecordId, OpenMode.ForRead);
			if (blockTableRecord == null)
			{
				return DrawPoint(feature, featureId, database, transaction);
			}

			var result = PlaceBlockReference(
			  database, geometry.ToAutoCadGeometry(),
			  blockTableRecordId, transaction);

			if (result.IsNull)
			{
				return DrawPoint(feature, featureId, database, transaction);
			}

			WriteAttributes(result, feature.Attributes, transaction);
			_acadProgressMeter?.MeterProgressUpdate();
			return new WebFeatureRecord(result, featureId);
		}

		private WebFeatureRecord DrawPoint(Feature feature, long featureId,
		  Database database, Transaction transaction)
		{
			if (!(feature.Geometry is MapPoint geometry))
			{
				return WebFeatureRecord.Empty;
			}

			var ms = database.GetModelSpace(transaction, true);
			using var point = new DBPoint(geometry.ToAutoCadGeometry());
			var objId = ms.AppendEntity(point);
			transaction.AddNewlyCreatedDBObject(point, true);
			WriteAttributes(objId, feature.Attributes, transaction);
			_acadProgressMeter?.MeterProgressUpdate();
			return new WebFeatureRecord(objId, featureId);
		}

		private WebFeatureRecord DrawCogoPoint(Feature feature, long featureId,
			string descriptionPrefix, CivilDocument civilDocument,
		  Transaction transaction)
		{
			if (!(feature.Geometry is MapPoint geometry))
			{
				return WebFeatureRecord.Empty;
			}

			// Uses the raw X, Y and Z coordinates instead of ToAutoCadGeometry, unlike the other
			// point paths.
			var pnt = new Point3d(geometry.X, geometry.Y, geometry.Z);
			var objectId = civilDocument.CogoPoints.Add(pnt, false);
			if (transaction.GetObject(objectId, OpenMode.ForWrite)
				is CogoPoint cogoPoint)
			{
				// Layer, style and description always come from DefaultSymbol, even when a cached
				// symbol chose the COGO path. The style is changed only when the symbol id is
				// good.
				cogoPoint.LayerId = DefaultSymbol.LayerObjectId;

				if (DefaultSymbol.SymbolObjectId.IsGood())
					cogoPoint.StyleId = DefaultSymbol.SymbolObjectId;

				// With prefix "MH" and feature 17, the raw description becomes "MH_17".
				if (!string.IsNullOrWhiteSpace(descriptionPrefix))
					cogoPoint.RawDescription = descriptionPrefix + "_" + featureId;
			}

			// Attributes are written even when the new object does not open as a CogoPoint.
			WriteAttributes(objectId, feature.Attributes, transaction);
			_acadProgressMeter?.MeterProgressUpdate();
			return new WebFeatureRecord(objectId, featureId);
		}

		private void AdjustRotationValuesToArithmetic(IEnumerable<Feature> geometries)
		{
			// Changes feature attributes in place. It does nothing unless the layer has a rotation
			// field and geographic rotation is in use.
			var fieldDef = _featureSchema.GetRotationFieldDefinition();

			if (fieldDef == null || !_useGeographicRotation)
			{
				return;
			}

			var rotFieldName = (InsensitiveComparisonString)fieldDef.FieldName;

			foreach (var feature in geometries)
			{
				// A missing or null rotation value is skipped. Any parse or conversion failure is
				// swallowed, so that feature keeps its original value and painting goes on.
				try
				{
					if (!feature.Attributes.ContainsKey(rotFieldName))
					{
						continue;
					}

					if (feature.Attributes[rotFieldName] == null)
					{
						continue;
					}

					var r90 = (double)AfcField.SafeParseValue(FieldType.Double,
						feature.Attributes[rotFieldName]);

					feature.Attributes[rotFieldName] = FeatureLayerUtils.ToArithmeticRotation(r90);
				}
				catch
				{
				}
			}
		}

		private HashSet<WebFeatureRecord> DrawPoints(IEnumerable<Feature> geometries,
		  Database database, IReadOnlyDictionary<long, AfaTrackedSymbol> originalSymbols, Transaction transaction)
		{
			var paintedFeatures = new HashSet<WebFeatureRecord>();
			// Rotation values must be converted before any point is drawn, because WriteAttributes
			// later stores and applies the converted attribute values.
			AdjustRotationValuesToArithmetic(geometries);

			foreach (var feature in geometries.Where(tuple => tuple.Geometry is MapPoint))
			{
				var currentFeatureId = long.Parse(
				  feature.Attributes[_objectIdFieldName]
					.ToString((IFormatProvider)CultureInfo.InvariantCulture));
				// DefaultSymbol supplies the type and associated id; an entry in the cache for
				// this feature id overrides both.
				var symbolType = DefaultSymbol.AfaSymbolType;
				var associatedObjectId = DefaultSymbol.SymbolObjectId;

				if (originalSymbols.ContainsKey(currentFeatureId))
				{
					symbolType = originalSymbols[currentFeatureId].SymbolType;
					associatedObjectId = originalSymbols[currentFeatureId].AssociatedObjectId;
				}

				WebFeatureRecord gisFeature;

				if (Equals(symbolType, AfaPointSymbolTypeEnum.Insert))
				{
					gisFeature = DrawBlockReference(
					  feature, currentFeatureId, associatedObjectId, database, transaction);
				}
				else if (Equals(symbolType, AfaPointSymbolTypeEnum.CogoPoint) &&
					_afaDocument.CivilDocument != null)
				{
					gisFeature = DrawCogoPoint(
					  feature, currentFeatureId,
					  (string)DefaultSymbol.SymbolDescriptor,
					  _afaDocument.CivilDocument,
					  transaction);
				}
				else
				{
					gisFeature = DrawPoint(feature, currentFeatureId, database, transaction);
				}

				if (gisFeature != null)
				{
					// Keeps a record only when it has a non-null object id and a real feature id;
					// Empty fails both checks.
					if (gisFeature.ObjectId != ObjectId.Null && gisFeature.GisFeatureId != -1)
					{
						paintedFeatures.Add(gisFeature);
					}
				}
			}

			return paintedFeatures;
		}

		private void WriteAttributes(ObjectId objectId, Dictionary<string, IConvertible> attributes,
		  Transaction transaction)
		{
			// Only attributes whose key exactly matches a layer field name are kept, each value
			// parsed to that field's type. For example, an attribute not in the schema is dropped
			// and never saved.
			var customFields = new Dictionary<InsensitiveComparisonString, IConvertible>();

			foreach (var attKV in attributes)
			{
				var field = _fields.ContainsKey(attKV.Key)
				  ? _fields[attKV.Key]
				  : null;

				if (field == null)
				{
					continue;
				}

				customFields.Add(attKV.Key, AfcField.SafeParseValue(field.FieldType, attKV.Value));
			}

			// The filtered values are saved on the object first and then used to set its drawing
			// properties through the layer schema.
			AfaCadFeature.SaveAttributes(objectId, customFields, transaction);
			AfaCadFeature.SetPropertiesFromAttributes(
			  objectId, _featureSchema, customFields, transaction);
		}
	}
}
