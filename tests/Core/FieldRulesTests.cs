using System;
using System.Collections.Generic;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using Xunit;

namespace Tests.Core
{
    public class FieldRulesTests
    {
        /// <summary>
        /// The value is discarded. The read stays only for what CoreSession.Current sets up on
        /// first access.
        /// </summary>
        public FieldRulesTests() => _ = CoreSession.Current;

        [Theory]
        [InlineData(FieldType.Short, "12", (short)12)]
        [InlineData(FieldType.Integer, 7.6, 8)]
        [InlineData(FieldType.Float, "1.5", 1.5f)]
        [InlineData(FieldType.Double, 2, 2d)]
        [InlineData(FieldType.Text, 42, "42")]
        public void ParseValueConvertsToTheFieldType(FieldType type, object value, object expected)
        {
            Assert.Equal(expected, AfcField.ParseValue(type, (IConvertible)value));
        }

        [Fact]
        public void DatesAreReadAsMillisecondsSince1970AndEmptyGuidsAsNull()
        {
            // 86400000 ms is one day after 1970-01-01. The length 3 cuts text to "abc".
            Assert.Equal(new DateTime(1970, 1, 2), AfcField.ParseValue(FieldType.DateTime, 86400000d));
            Assert.Equal(DBNull.Value, AfcField.ParseValue(FieldType.GUID, ""));
            Assert.Equal("abc", AfcField.ParseValue(FieldType.Text, "abcdef", 3));
        }

        [Theory]
        [InlineData(FieldType.Short, "40000", false)]
        [InlineData(FieldType.Integer, "", false)]
        [InlineData(FieldType.Text, "", true)]
        [InlineData(FieldType.GUID, "", true)]
        [InlineData(FieldType.DateTime, "2020-05-01", true)]
        public void CanParseValueRejectsOverflowAndEmptyNumbers(FieldType type, string value, bool expected)
        {
            Assert.Equal(expected, AfcField.CanParseValue(type, value));
        }

        [Fact]
        public void UnparsableDefaultsFallBackToTheZeroValue()
        {
            // When a value cannot be parsed, the result is zero of the field's type.
            Assert.Equal(0, AfcField.SafeParseValue(FieldType.Integer, "x"));
            Assert.Equal(0d, AfcField.SafeParseValue(FieldType.Double, ""));
        }

        [Theory]
        [InlineData(FieldType.Text, 500, 254)]
        [InlineData(FieldType.Text, 0, 254)]
        [InlineData(FieldType.Text, 20, 20)]
        [InlineData(FieldType.GUID, 5, 38)]
        [InlineData(FieldType.Integer, 10, -1)]
        public void FieldLengthIsClampedByType(FieldType type, int suggested, int expected)
        {
            Assert.Equal(expected, AfcField.CalculateFieldLengthForType(suggested, type));
        }

        [Theory]
        [InlineData("1st road.", "T1st_road_")]
        [InlineData("select", "Tselect")]
        [InlineData("  ", "T")]
        public void NamesAreStandardized(string name, string expected)
        {
            Assert.Equal(expected, (string)AfcFeatureLayer.StandardizeName(name));
        }

        [Fact]
        public void FieldNamesCompareIgnoringCase()
        {
            var upper = new AfcField(new AfcFieldDto { FieldName = "ROAD_NAME", FieldType = FieldType.Text });
            var lower = new AfcField(new AfcFieldDto { FieldName = "road_name", FieldType = FieldType.Text });

            // Both hashing and equality ignore case.
            Assert.Single(new HashSet<AfcField> { upper, lower });
            Assert.Equal(1, new Dictionary<ArcGISForCad.Common.InsensitiveComparisonString, int> { { upper.FieldName, 1 } }[lower.FieldName]);
        }
    }
}
