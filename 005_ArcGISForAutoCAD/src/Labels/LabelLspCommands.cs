/*
 * Five AutoLISP functions create, query, attach and remove text labels that show a feature's field
 * value in the drawing. Each one reads positional values from the incoming ResultBuffer and checks
 * them in order. It looks up the feature layer by name through Active.Map and returns a
 * ResultBuffer holding either a success value or a LISP error built from a localized string. Get,
 * place, remove and set open a transaction on the active database and commit it in a finally
 * block, so the commit runs on every path inside it, including early returns and caught
 * exceptions. Generate opens no transaction of its own and hands bulk creation to
 * LabelCommands.GenerateLabels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForCad.Common;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ArcGISForAutoCAD.Labels
{
   

    public class LabelLspCommands
    {
        // esri_label_generate is in ArcGIS for AutoCAD and supported.
        [LispFunction("esri_label_generate")]
        public static object GenerateLabel(ResultBuffer argument)
        {
            // Expects the layer name and the field name as the first two values, plus optional
            // OFFSET and TEXTSIZE entries read through ToDictionary. The whole body is wrapped, so
            // any exception, including a null Value hit by ToString, comes back as the one
            // label-creation-failure error.
            try
            {
                if (argument == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var values = argument.AsArray();

                // A list with fewer than two values is rejected here, before values[0] and
                // values[1] are indexed.
                if (values.Length < 2)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                var featureLayerName = values[0].Value.ToString();
                if (string.IsNullOrWhiteSpace(featureLayerName))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                InsensitiveComparisonString fieldName = values[1].Value.ToString();
                if (string.IsNullOrWhiteSpace(fieldName))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FieldNotFound);
                }

                var parameters = argument.ToDictionary();

                // The offset starts at the origin, so with no OFFSET entry labels are placed with
                // a zero offset. An OFFSET value that is not a Point3d is ignored without an error
                // and keeps (0, 0, 0).
                var offSet = new List<double> { 0, 0, 0 };
                if (parameters.ContainsKey("OFFSET"))
                {
                    if (parameters["OFFSET"] is Point3d)
                    {
                        var offSetPoint = (Point3d)parameters["OFFSET"];
                        offSet = new List<double> { offSetPoint.X, offSetPoint.Y, offSetPoint.Z };
                    }
                }

                var textSize = 5.0;
                if (parameters.ContainsKey("TEXTSIZE"))
                {
                    // On failure TryParse writes 0 into textSize, so the default has to be
                    // restored. For example, TEXTSIZE "abc" makes TryParse return false and leaves
                    // 0, which this branch turns back into 5.0.
                    if (!double.TryParse(parameters["TEXTSIZE"].ToString(), out textSize))
                    {
                        textSize = 5.0;
                    }
                }

                var featureLayer = Active.Map.GetFeatureLayer(featureLayerName);
                if (featureLayer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }

                // Labeling support is checked on the layer before any field is looked up, so a
                // layer that cannot be labeled fails with this error whatever field is named.
                if (!featureLayer.SupportsLabeling)
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommands_NoFieldsSupportingLabeling);
                }

                var field = featureLayer.Fields.FirstOrDefault(f => f.FieldName.Equals((string)fieldName));
                if (field == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FieldNotFound);

                }

                // Fields with ShouldPersist false are refused, and the error message is formatted
                // with the requested field name.
                if (!field.ShouldPersist)
                {
                    return new ResultBuffer().AddLispErr(string.Format(Strings.LispError_FieldReadOnly, fieldName));
                }
                // The checked layer, field, three-element offset and text size go to the shared
                // generator, and reaching the next line means success, which is returned as LISP
                // T.
                LabelCommands.GenerateLabels(featureLayer, field, offSet, textSize);
                return new ResultBuffer().AddLispT();
            }
            catch (System.Exception)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_LabelCreationFailure);
            }
        }

        // esri_label_get is supported.
        [LispFunction("esri_label_get")]
        public static object GetLabel(ResultBuffer argument)
        {
            // Expects the field name first and the feature's entity id second, which differs from
            // the other functions here, whose first value is a layer name. result is assigned on
            // every branch inside the transaction and returned only after the finally block has
            // committed.
            object result = null;

            if (argument == null || argument.GetCount() < 2)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
            }
            using (var tr = Active.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    var inputValues = argument.AsArray();

                    // The "as" cast yields null for any value that is not a string, so a numeric
                    // or symbol first argument is reported as a missing argument.
                    var fieldName = inputValues[0].Value as string;
                    if (fieldName == null)
                    {
                        result = new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                        return result;
                    }

                    var maybeId = inputValues[1].Value;
                    ObjectId entityId;
                    // Only a real ObjectId value is accepted as the second argument. Anything
                    // else, such as an integer handle, returns the missing-argument error.
                    if (maybeId is ObjectId)
                    {
                        entityId = (ObjectId)maybeId;
                    }
                    else
                    {
                        result = new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                        return result;
                    }

                    // The labeled property fields are keyed by field name, so a field that has no
                    // label on this entity is reported as no labels found.
                    var labelDictionary = AfaCadFeature.GetLabeledPropertyFields(entityId, tr);
                    if (!labelDictionary.ContainsKey(fieldName))
                    {
                        result = new ResultBuffer().AddLispErr(Strings.Label_NoLabelsFound);
                        return result;
                    }

                    var textObjectId = labelDictionary[fieldName].PropertyObjectId;

                    // A stored label id that is null or erased is reported as an invalid object id
                    // instead of being handed back to LISP.
                    result = textObjectId.IsGood() ? new ResultBuffer().AddLispObjectId(textObjectId) : new ResultBuffer().AddLispErr(Strings.LispError_InvalidObjectId);
                }
                catch (System.Exception e)
                {
                    // Unlike GenerateLabel, the exception's own message is returned as the LISP
                    // error text.
                    result = new ResultBuffer().AddLispErr(e.Message);
                }
                finally
                {
                    tr.Commit();
                }
            }

            return result;
        }

        //esri_label_place is supported.
        // parameters we are assuming
        // layer name, fieldname, objectid of parent feature, 3dpoint, textheight. Returns objectid of label.
        [LispFunction("esri_label_place")]
        public static object PlaceLabel(ResultBuffer argument)
        {

            // Expects the layer name, field name, parent feature id and insertion point, with an
            // optional text height as a fifth value. On success it returns the object id of the
            // new text entity.
            if (argument == null)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
            }

            var values = argument.AsArray();

            if (values.Length < 4)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
            }

            var featureLayerName = values[0].Value.ToString();
            IFeatureSchema layer = Active.Map.GetFeatureLayer(featureLayerName);
            if (layer == null)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
            }

            var fieldName = values[1].Value.ToString();
            // The field match ignores case under the invariant culture, so "owner" finds a field
            // named "OWNER".
            var field = layer.Fields.FirstOrDefault(x => fieldName.Equals(x.FieldName, StringComparison.InvariantCultureIgnoreCase));
            if (field == null)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_FieldNotFound);
            }

            // The value is checked with IsValidObjectId before the cast on the next line, and the
            // point is checked with IsPoint3d the same way, so neither unboxing throws.
            if (!values[2].IsValidObjectId())
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_InvalidObjectId);
            }
            var parentFeatureObjectId = (ObjectId)values[2].Value;

            if (!values[3].IsPoint3d())
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
            }

            var point3D = (Point3d)values[3].Value;

            // A height of 0 means no height was given. Because only positive heights are applied
            // later, 0 or a negative value keeps the database default height set by
            // SetDatabaseDefaults.
            var textHeight = 0.0;
            if (values.Length > 4)
            {
                textHeight = Convert.ToDouble(values[4].Value);
            }

            var result = new ResultBuffer();

            using (var tr = Active.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    //get the parent feature
                    var feature = FeatureLayerUtils.GetCadFeature(layer, parentFeatureObjectId.GetGroupId(tr), Active.AfaDoc, tr);
                    // The feature is resolved from the group id of the given entity, so the id
                    // passed in may be any entity in the feature's group.
                    if (feature == null)
                    {
                        return result.AddLispErr(Strings.FeatureLayerCommand_NoFeaturesFound);
                    }

                    // Two duplicate checks come first: a label already registered under this field
                    // name, and an existing text-value property for the field. Either one stops a
                    // second label from being created.
                    if (feature.GetLabelId(fieldName).IsGood())
                    {
                        return result.AddLispErr(Strings.Label_LabelAlreadyExists);
                    }

                    if (feature.TextValuePropertyFieldNames.Contains(field.FieldName))
                    {
                        return result.AddLispErr(Strings.Label_LabelAlreadyExists);
                    }

                    // The layer variable is replaced with the feature's own schema. That schema is
                    // then used for the label text, for SupportsFeatureEdits and for SaveLabels.
                    layer = feature.GetFeatureSchema(layer);
                    var text = feature.GetFieldValueAsLabelText(layer, fieldName);
                    if (text == null)
                    {
                        return result.AddLispErr(Strings.AttributeError_NoMatchingFields);
                    }
                    // A null text was already reported as no matching field. An empty or
                    // whitespace-only value is replaced by a visible placeholder so the label
                    // still shows something.
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        text = "<empty>";
                    }

                    //create the label at the given point
                    var label = new DBText();
                    // Database defaults are applied first, so the position, text and optional
                    // height set afterwards override them.
                    label.SetDatabaseDefaults(Active.Database);
                    label.Position = point3D;
                    label.TextString = text;
                    if (textHeight > 0)
                    {
                        label.Height = textHeight;
                    }

                    var btr = Active.Database.GetModelSpace(tr, true);
                    ObjectId labelId = btr.AppendEntity(label);
                    // A new entity appended to model space must also be registered with the
                    // transaction, so that it is committed along with it.
                    tr.AddNewlyCreatedDBObject(label, true);

                    // A feature with no entry for this field falls back to the field's default
                    // value when the label is registered.
                    var val = feature.Attributes.ContainsKey(field.FieldName) ?
                        feature.Attributes[field.FieldName] : field.DefaultValue;
                    if (!feature.CreateLabel(field, labelId, val, layer.SupportsFeatureEdits, tr))
                    {
                        return new ResultBuffer().AddLispErr(Strings.LispError_GenericError);
                    }
                    // Labels are saved against the feature's schema before the id is returned, so
                    // the new association is stored in the same transaction.
                    feature.SaveLabels(layer, tr);
                    return result.AddDxfObjectId(labelId);
                }
                catch (System.Exception e)
                {
                    return new ResultBuffer().AddLispErr(e.Message);
                }
                finally
                {
                    tr.Commit();
                }
            }

        }

        // esri_label_remove is supported.
        [LispFunction("esri_label_remove")]
        public static object RemoveLabel(ResultBuffer argument)
        {
            // Needs the layer name, field name and parent feature id. The length check comes
            // before the transaction starts.
            if (argument == null || argument.AsArray().Length < 3)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
            }
            using (var tr = Active.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    var arguments = argument.AsArray();

                    var featureLayerName = arguments[0].Value.ToString();
                    var layer = Active.Map.GetFeatureLayer(featureLayerName);
                    if (layer == null)
                    {
                        return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                    }

                    var fieldName = arguments[1].Value.ToString();
                    var field = layer.Fields.FirstOrDefault(x => fieldName.Equals(x.FieldName, StringComparison.InvariantCultureIgnoreCase));
                    if (field == null)
                    {
                        return new ResultBuffer().AddLispErr(Strings.LispError_FieldNotFound);
                    }

                    // A third value that is not an ObjectId makes this cast throw, and the catch
                    // below turns that into the generic LISP error.
                    var parentFeatureObjectId = (ObjectId)arguments[2].Value;
                    if (!parentFeatureObjectId.IsGood())
                    {
                        return new ResultBuffer().AddLispErr(Strings.LispError_InvalidObjectId);
                    }

                    // The feature is built directly from the given id. RemoveFieldLabel returning
                    // false, meaning no label existed for that field, is reported as no labels
                    // found.
                    var feature = new AfaCadFeature(parentFeatureObjectId, Active.AfaDoc, layer, tr);
                    var result = feature.RemoveFieldLabel(fieldName, layer, tr);

                    // Success is returned as a boolean true value instead of LISP T.
                    return !result ? new ResultBuffer().AddLispErr(Strings.Label_NoLabelsFound) : new ResultBuffer().AddReturnBool(true);
                }
                catch (System.Exception)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_GenericError);
                }
                finally
                {
                    tr.Commit();
                }
            }
        }

        // esri_label_set is supported.
        [LispFunction("esri_label_set")]
        public static object SetLabel(ResultBuffer argument)
        {
            // Attaches an existing text entity as the label for a field. It expects the layer
            // name, field name, parent feature id and text entity id, all four required.
            if (argument == null)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
            }

            var values = argument.AsArray();

            if (values.Length < 4)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
            }

            using (var tr = Active.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    var featureLayerName = values[0].Value.ToString();
                    var layer = Active.Map.GetFeatureLayer(featureLayerName);
                    if (layer == null)
                    {
                        return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                    }

                    var fieldName = values[1].Value.ToString();
                    var field = layer.Fields.FirstOrDefault(x => fieldName.Equals(x.FieldName, StringComparison.InvariantCultureIgnoreCase));
                    if (field == null)
                    {
                        // A missing field here returns the no-matching-fields error, not the
                        // field-not-found error used by the other functions.
                        return new ResultBuffer().AddLispErr(Strings.AttributeError_NoMatchingFields);
                    }


                    // Both ids are unboxed inside the try block, so a value of the wrong type
                    // throws and its exception message is returned as the LISP error.
                    var parentFeatureObjectId = (ObjectId)values[2].Value;
                    // Null and erased ids are tested directly rather than with IsGood, and each id
                    // is checked before the feature is built.
                    if (parentFeatureObjectId.IsNull || parentFeatureObjectId.IsEffectivelyErased)
                    {
                        return new ResultBuffer().AddLispErr(Strings.LispError_InvalidObjectId);
                    }


                    var textObjectId = (ObjectId)values[3].Value;
                    if (textObjectId.IsNull || textObjectId.IsEffectivelyErased)
                    {
                        return new ResultBuffer().AddLispErr(Strings.LispError_InvalidObjectId);
                    }
                    var feature = new AfaCadFeature(parentFeatureObjectId, Active.AfaDoc, layer, tr);
                    var val = feature.Attributes.ContainsKey(field.FieldName) ?
                        feature.Attributes[field.FieldName] : field.DefaultValue;
                    // The existing text entity is registered as the field's label using the
                    // feature's current attribute value, or the field's default if the feature has
                    // none.
                    if (!feature.CreateLabel(field, textObjectId, val, layer.SupportsFeatureEdits, tr))
                    {
                        return new ResultBuffer().AddLispErr(Strings.LispError_GenericError);
                    }
                    // Only the attribute of the labeled field is saved back, through a
                    // single-element collection, and the other attributes are not passed.
                    feature.SaveAttributes(layer, tr, [field.FieldName]);

                    return new ResultBuffer().AddLispT();
                }
                catch (System.Exception e)
                {
                    return new ResultBuffer().AddLispErr(e.Message);
                }
                finally
                {
                    tr.Commit();
                }
            }
        }
    }
}
