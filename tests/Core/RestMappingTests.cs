using System;
using System.Linq;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Rest;
using ArcGISForCad.Rest.Dataset;
using Xunit;

namespace Tests.Core
{
    public class RestMappingTests
    {
        public RestMappingTests() => _ = CoreSession.Current;

        [Theory]
        [InlineData("esriFieldTypeSmallInteger", FieldType.Short)]
        [InlineData("esriFieldTypeOID", FieldType.Integer)]
        [InlineData("esriFieldTypeSingle", FieldType.Float)]
        [InlineData("esriFieldTypeDate", FieldType.DateTime)]
        [InlineData("esriFieldTypeGlobalID", FieldType.GUID)]
        [InlineData("esriFieldTypeBlob", FieldType.Text)]
        public void ServiceFieldTypesMapToCadTypes(string restType, FieldType expected)
        {
            Assert.Equal(expected, new RestField { Type = restType }.GetFieldType());
        }

        [Fact]
        public void EveryCadTypeSurvivesTheTripToTheServiceAndBack()
        {
            // Each CAD type must map to a service type that maps back to itself.
            foreach (var type in new[] { FieldType.Text, FieldType.Short, FieldType.Integer, FieldType.Float, FieldType.Double, FieldType.DateTime, FieldType.GUID })
            {
                Assert.Equal(type, new RestField { Type = type.ToRestFieldType() }.GetFieldType());
            }
        }

        [Fact]
        public void ServiceFieldBecomesATemplate()
        {
            // Length 1000 is clamped to MaxFieldLength, and Editable false becomes ReadOnly.
            var template = new RestField { Name = "NAME", Type = "esriFieldTypeString", Length = 1000, Editable = false, DefaultValue = "none" }.ToCadFieldTemplate();

            Assert.Equal(FieldType.Text, template.FieldType);
            Assert.True(template.ReadOnly);
            Assert.Equal(AfcField.MaxFieldLength, template.FieldLength);
            Assert.Equal("none", template.DefaultValue);
        }

        [Fact]
        public void CadFieldBecomesAnEditableServiceField()
        {
            var field = new AfcField(new AfcFieldDto { FieldName = "Lanes", FieldType = FieldType.Short, DefaultValue = "2" });

            var rest = field.ToRestField();

            Assert.Equal("esriFieldTypeSmallInteger", rest.Type);
            // The text default "2" is parsed to a short for the Short field type.
            Assert.Equal((short)2, rest.DefaultValue);
            Assert.True(rest.Editable && rest.Nullable);
        }
    }
}
