/*
 * Finds the value type of a DXF group code by scanning a table of inclusive code ranges, then
 * builds a ConditionKeyDto for the code. AfaConditionService uses the result to accept or reject a
 * condition code and to decide whether its values are strings. The ranges in the table do not
 * overlap, so at most one range matches any code. Codes in gaps such as 80–89 or 150–159 have no
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.Features;

namespace ArcGISForAutoCAD.FeatureLayer
{
    internal static class DxfService
    {


        /// <summary>
        /// Maps ranges of DXF group codes to the type of their values.
        /// </summary>
        internal static Dictionary<DxfGroupRange, TypeCode> DxfGroupValueMap = new Dictionary<DxfGroupRange, TypeCode>()
        {
            { new DxfGroupRange(0,9), TypeCode.String }, // 0 to 9 inclusive
            { new DxfGroupRange(100,100), TypeCode.String }, // 100
            { new DxfGroupRange(102,102), TypeCode.String }, // 102
            { new DxfGroupRange(105,105), TypeCode.String }, // 105
            { new DxfGroupRange(300,369), TypeCode.String }, // 300 to 369 inclusive
            { new DxfGroupRange(390,399), TypeCode.String }, // 390 to 399 inclusive
            { new DxfGroupRange(410,419), TypeCode.String }, // 410 to 419 inclusive
            { new DxfGroupRange(430,439), TypeCode.String }, // 430 to 439 inclusive
            { new DxfGroupRange(470,481), TypeCode.String }, // 470 to 481 inclusive
            { new DxfGroupRange(999,1009), TypeCode.String }, // 999 to 1009 inclusive
            { new DxfGroupRange(60,79), TypeCode.Int16 }, //  60 to 79 inclusive
            { new DxfGroupRange(170,179), TypeCode.Int16 }, //  170 to 179 inclusive
            { new DxfGroupRange(270,289), TypeCode.Int16 }, // 270 to 289 inclusive
            { new DxfGroupRange(370,389), TypeCode.Int16 }, // 370 to 389 inclusive
            { new DxfGroupRange(400,409), TypeCode.Int16 }, // 400 to 409 inclusive
            { new DxfGroupRange(1060,1070), TypeCode.Int16 }, // 1060 to 1070 inclusive
            { new DxfGroupRange(90, 99), TypeCode.Int32 }, // 90 to 99 inclusive
            { new DxfGroupRange(420,429), TypeCode.Int32 }, // 420 to 429 inclusive
            { new DxfGroupRange(440,449), TypeCode.Int32 }, // 440 to 449 inclusive
            { new DxfGroupRange(1071,1071), TypeCode.Int32 }, // 1071
            { new DxfGroupRange(160,169), TypeCode.Int64 }, // 160 to 169 inclusive
            { new DxfGroupRange(450,459), TypeCode.Int64 }, // 450 to 459 inclusive
            { new DxfGroupRange(10,39), TypeCode.Double },
            { new DxfGroupRange(40,59), TypeCode.Double },
            { new DxfGroupRange(110,149), TypeCode.Double },
            { new DxfGroupRange(210,239), TypeCode.Double },
            { new DxfGroupRange(460,469), TypeCode.Double },
            { new DxfGroupRange(1010,1059), TypeCode.Double }, // 1010 to 1059 inclusive
            { new DxfGroupRange(290, 299), TypeCode.Boolean }, // 290 to 299 inclusive
        };

        public static ConditionKeyDto GetConditionKeyDtoFromDxf(int dxfCode)
        {
            // This is a linear scan over the keys. With no match, FirstOrDefault returns the
            // default struct, whose Min and Max are both 0.
            var validGroup = DxfGroupValueMap.Keys.FirstOrDefault(x => x.IsWithinRange(dxfCode));
            // The default struct works as the not-found marker only because no table key equals
            // (0,0); the first range is (0,9). A code such as 85 lands here and returns null.
            if (validGroup.Equals(default(DxfGroupRange)))
            {
                return null;
            }

            // Struct keys compare by Min and Max, so the matched range fetches its type directly;
            // for example, 62 matches (60,79) and gives Int16.
            var typeCode = DxfGroupValueMap[validGroup];
            // The display name is just the numeric code written as text.
            var keyDto = new ConditionKeyDto
            {
                Code = dxfCode,
                DisplayName = dxfCode.ToString(),
                ValueTypeCode = typeCode
            };
            return keyDto;
        }
    }
}
