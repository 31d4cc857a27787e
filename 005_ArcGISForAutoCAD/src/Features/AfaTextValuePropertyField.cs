/*
 * Maps the text of a DBText, MText, MLeader or Dimension to an attribute value, and writes values
 * back into the first three. A read parses the text for the field type in GetTextAsValue and
 * checks it against a coded-value or range domain. Dimensions are read only: a string field gets
 * the formatted measurement with AutoCAD formatting codes removed, and a double field gets the raw
 * measurement. A write turns the value into text through AfaCadFeature. It skips erased objects,
 * dimensions, and objects on locked or frozen layers.
 */
using System;
using System.Globalization;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Common;
using ArcGISForCad.Domains;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using Autodesk.AutoCAD.DatabaseServices;

#nullable enable
namespace ArcGISForAutoCAD.Features
{
    using ArcGISForCad.Common;
    using ArcGISForCad.Layers.FeatureLayers.Interface;
    using System;

    /// <summary>
    ///     Readonly view of MText and DBText as a string attribute
    /// </summary>
    internal class AfaTextValuePropertyField : AfaPropertyField
    {
        public AfaTextValuePropertyField(InsensitiveComparisonString name, Autodesk.AutoCAD.DatabaseServices.ObjectId objId) : base((string)name, objId)
        { }

        public override System.IConvertible? GetAttributeValue(IAfcField fieldDef, Transaction transaction)
        {
            var dbObject = transaction.GetObject(PropertyObjectId, OpenMode.ForRead);
            if (dbObject is null)
            {
                return null;
            }
            if (dbObject is DBText dbText)
            {
                return GetTextAsValue(dbText.TextString, fieldDef);
            }
            // The MText comes either from the object itself or from an MLeader's embedded MText.
            // Any other type that is not a dimension leaves it null and yields null.
            var mText = dbObject as MText;
            if (dbObject is MLeader mLeader)
            {
                mText = mLeader.MText;
            }
            if (dbObject is not Dimension dimension)
            {
                if (mText is null)
                {
                    return null;
                }
                return GetTextAsValue(mText.Text, fieldDef);
            }
            // Other field types parse the invariant-culture measurement text, so a value like 12.5
            // follows the same parse and domain rules as typed text.
            switch (fieldDef.FieldType)
            {
                case ArcGISForCad.Layers.FeatureLayers.FieldType.String:
                    return GetTextAsValue(StripAutoCadCodes(dimension.FormatMeasurement(dimension.Measurement, dimension.DimensionText)), fieldDef);
                case ArcGISForCad.Layers.FeatureLayers.FieldType.Double:
                    return dimension.Measurement;
                default:
                    return GetTextAsValue(dimension.Measurement.ToString(CultureInfo.InvariantCulture), fieldDef);
            }
        }

        public override bool SetPropertyFromAttribute(IConvertible? value, IAfcField fieldDef, Transaction transaction)
        {
            if (PropertyObjectId.IsEffectivelyErased)
            {
                return false;
            }
            if (value == null)
            {
                // Null becomes an empty string, so clearing the attribute empties the text.
                value = string.Empty;
            }
            var @string = AfaCadFeature.GetValueAsText(value, fieldDef);
            var entity = transaction.GetObjectAs<Autodesk.AutoCAD.DatabaseServices.Entity>(PropertyObjectId, OpenMode.ForRead);
            if (entity is null)
            {
                return false;
            }
            if (entity is Autodesk.AutoCAD.DatabaseServices.Dimension)
            {
                return false;
            }
            // The layer is checked before UpgradeOpen, so the write is refused instead of being
            // attempted on a locked or frozen layer.
            var entityLayerRecord = transaction.GetObjectAs<Autodesk.AutoCAD.DatabaseServices.LayerTableRecord>(entity.LayerId, OpenMode.ForRead);
            if (entityLayerRecord is null || entityLayerRecord.IsLocked || entityLayerRecord.IsFrozen)
            {
                return false;
            }
            try
            {
                entity.UpgradeOpen();
                switch (entity)
                {
                    case DBText text:
                        text.TextString = @string;
                        return true;
                    case MText mText:
                        mText.Contents = @string;
                        return true;
                    case MLeader mLeader:
                        {
                            // The contents are set on the MText taken from the leader, which is
                            // then assigned back through the leader's MText property.
                            var mText = mLeader.MText;
                            mText.Contents = @string;
                            mLeader.MText = mText;
                            return true;
                        }
                    default:
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static IConvertible GetTextAsValue(string textString, IAfcField field)
        {
            if (field == null)
            {
                return null;
            }
            // The text is first looked up in the coded-value domain. Failing that, the parsed text
            // is kept only if the domain has a description for it; otherwise the general path
            // below runs.
            if (field.Domain is AfcCodedValueDomain domain)
            {
                IConvertible? unspecifiedValue = domain.GetCodedValue(textString)!;
                if (unspecifiedValue != null)
                {
                    return unspecifiedValue;
                }
                IConvertible? guessValue = ParseValue(textString, field)!;
                if (domain.GetDescription(guessValue) != null)
                {
                    return guessValue;
                }
            }
            IConvertible? value = ParseValue(textString, field);
            // A parsed value outside a range domain yields null, not the default. A failed parse
            // yields the field's DefaultValue.
            if (value != null && field.Domain is AfcRangeDomain domain2)
            {
                if (!domain2.IsWithinRange(value as IComparable))
                {
                    return null;
                }
                return value;
            }
            return value ?? field.DefaultValue;
        }

        private static IConvertible? ParseValue(string textString, IAfcField field)
        {
            try
            {
                return AfcField.ParseValue(field.FieldType, textString, field.FieldLength);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the string into a temporary MText, removes all formatting with a TextEditor, and
        /// reads back the plain Text. If no editor can be created, the string is returned
        /// unchanged.
        /// </summary>
        private static string StripAutoCadCodes(string formattedString)
        {
            var tempText = new Autodesk.AutoCAD.DatabaseServices.MText
            {
                Contents = formattedString
            };

            var mTextEditor = TextEditor.CreateTextEditor(tempText);
            if (mTextEditor is null)
            {
                return formattedString;
            }

            mTextEditor.SelectAll();
            mTextEditor.Selection.RemoveAllFormatting();
            mTextEditor.Close(TextEditor.ExitStatus.ExitSave);

            return tempText.Text;
        }
    }
}
