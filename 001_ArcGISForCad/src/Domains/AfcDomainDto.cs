/*
 * Describes a domain, either coded values or a min/max range, together with its field type. It can
 * be filled by hand or built from the distinct values of one field across CAD features, and it can
 * be deep-cloned. A range domain never keeps a Text field type: switching to Range turns Text into
 * Double, and setting Text while the domain is a range is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.Common;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using FieldType = ArcGISForCad.Layers.FeatureLayers.FieldType;

namespace ArcGISForCad.Domains
{
    public class AfcDomainDto : IAfcDomain, IDeepCloneable<AfcDomainDto>
    {
        private DomainType _domainType;
        private FieldType _fieldType = FieldType.Integer;

        /// <summary>
        /// The range defaults to 0 through 1 as doubles; Min and Max read and write this array.
        /// </summary>
        private readonly IComparable[] _range = { 0d, 1d };

        public static AfcDomainDto CreateFromUniqueValues(IAfcField field, IEnumerable<CadFeature> features, IFeatureSchema featureSchema)
        {
            var uniqueItems = CadFeature.GetUniqueFieldValues(featureSchema, features.ToList(), field);

            var cadDomain = new AfcDomainDto
            {
                DomainType = DomainType.CodedValue,
                FieldType = field.FieldType,
                Handle = (string)field.FieldName,

            };
            foreach (var item in uniqueItems)
            {
                // Values whose text is empty are skipped. Every other value is its own key and
                // also its own description text.
                if(string.IsNullOrEmpty(item.ToString()))continue;
                cadDomain.CodedValues.Add(item, item.ToString());
            }
            
            return cadDomain;
        }

        public Dictionary<System.IConvertible, string> CodedValues { get; set; } = new Dictionary<System.IConvertible, string>();
        public System.IComparable Min
        {
            get =>  _range[0];
            set => _range[0] = value;
        }

        public System.IComparable Max
        {
            get => _range[1];
            set => _range[1] = value;
        }

        public DomainType DomainType
        {
            get => _domainType;
            set
            {
                // For example, a Text domain switched to Range becomes a Double domain before the
                // type is stored.
                if (value == DomainType.Range && FieldType == FieldType.Text)
                {
                    FieldType = FieldType.Double;
                }
                _domainType = value;
            }
        }
        public FieldType FieldType
        {
            get => _fieldType;
            set
            {
                // The Text request is silently dropped, so the field type keeps its previous
                // value.
                if (DomainType == DomainType.Range && value == FieldType.Text) return;
                _fieldType = value;
            }
        }

        public string Handle { get; set; } = string.Empty;


        public AfcDomainDto DeepClone()
        {
            // DomainType is assigned before FieldType, so the field type setter checks against the
            // copied domain type. Coded value keys, Min and Max are shared with the source, while
            // strings are copied.
            return new AfcDomainDto
            {
                DomainType = DomainType,
                FieldType = FieldType,
                Handle = string.Copy(Handle),
               
                CodedValues =  CodedValues.ToDictionary(entry => entry.Key, 
                     entry => string.Copy(entry.Value)),
                
                Max = Max,
                Min = Min
            };

        }
    }
}
