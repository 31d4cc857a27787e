using System;
using System.Collections.Generic;
using ArcGISForCad.Domains;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using Xunit;

namespace Tests.Core
{
    public class DomainTests
    {
        private static AfcDomainDto CodedDto(FieldType type, params (IConvertible code, string text)[] values)
        {
            var dto = new AfcDomainDto { DomainType = DomainType.CodedValue, FieldType = type, Handle = "Status" };
            foreach (var (code, text) in values) dto.CodedValues.Add(code, text);
            return dto;
        }

        [Fact]
        public void CodedValueDomainAddsAnUnusedFauxNullAndRefusesDuplicateCodes()
        {
            // Codes 0 and -1 are taken, so the faux null is -2.
            var domain = (AfcCodedValueDomain)AfcDomain.CreateCadDomain(CodedDto(FieldType.Integer, (0, "Open"), (-1, "Closed")));

            Assert.Equal(-2, domain.FauxNull.Handle);
            Assert.Equal("Open", domain.GetDescription(0));
            Assert.Equal(-1, domain.GetCodedValue("Closed"));
            // A repeated code returns false and is not added, so two values remain.
            Assert.False(domain.AddCodedValue(0, "Again"));
            Assert.Equal(2, domain.DeepClone().CodedValues.Count);
        }

        [Fact]
        public void TextFauxNullAvoidsTakenCodes()
        {
            // The code "null" is taken, so another unused text is chosen.
            var domain = (AfcCodedValueDomain)AfcDomain.CreateCadDomain(CodedDto(FieldType.Text, ("null", "None")));

            Assert.Equal("", domain.FauxNull.Handle);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(5, true)]
        [InlineData(6, false)]
        public void RangeDomainBoundsAreInclusive(int value, bool expected)
        {
            // Both bounds are inclusive: 1 and 5 pass, 6 fails.
            var dto = new AfcDomainDto { DomainType = DomainType.Range, FieldType = FieldType.Integer, Handle = "Lanes", Min = 1, Max = 5 };

            Assert.Equal(expected, ((AfcRangeDomain)AfcDomain.CreateCadDomain(dto)).IsWithinRange(value));
        }

        [Fact]
        public void RangeDomainsNeverKeepATextType()
        {
            var dto = new AfcDomainDto { FieldType = FieldType.Text, DomainType = DomainType.Range };
            // The initializer assigns FieldType before DomainType. This second assignment happens
            // with Range already set.
            dto.FieldType = FieldType.Text;

            Assert.Equal(FieldType.Double, dto.FieldType);
        }

        [Fact]
        public void FieldIgnoresADomainOfAnotherType()
        {
            var field = new AfcField(new AfcFieldDto { FieldName = "Lanes", FieldType = FieldType.Integer });
            // A Text domain on an Integer field is not kept.
            field.Domain = AfcDomain.CreateCadDomain(CodedDto(FieldType.Text, ("A", "a")));

            Assert.Null(field.Domain);
        }
    }
}
