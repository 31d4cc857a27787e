using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Xunit;

namespace Tests.Plugin1
{
    /// <summary>
    /// Plug-in 1's conversions between .NET values and the LISP values of its functions' arguments and results.
    /// </summary>
    public class ResultBufferTests
    {
        /// <summary>
        /// True becomes the T atom and false becomes nil, both without a value. A type not handled
        /// otherwise goes back as its text.
        /// </summary>
        [Theory]
        [InlineData(null, LispDataType.Nil, null)]
        [InlineData(3, LispDataType.Int32, 3)]
        [InlineData((short)3, LispDataType.Int16, (short)3)]
        [InlineData(1.5, LispDataType.Double, 1.5)]
        [InlineData("Roads", LispDataType.Text, "Roads")]
        [InlineData(true, LispDataType.T_atom, null)]
        [InlineData(false, LispDataType.Nil, null)]
        [InlineData(DayOfWeek.Monday, LispDataType.Text, "Monday")]  // any other type as its text
        public void ValueReturnedToLispAsItsType(object value, LispDataType type, object returned)
        {
            // The buffer must hold exactly one TypedValue, with the LISP type code and the value
            // expected.
            Assert.Equal(new TypedValue((int)type, returned), new ResultBuffer().AddLispObject(value).AsArray().Single());
        }

        [Fact]
        public void KeyedListFromLispReadAsDictionary()
        {
            // (("Name" . "Roads") ("Count" . 2.6) ("Origin" 1.0 2.0) ("Top" 1.0 2.0 3.0) ("Lone") ("Four" 1.0 2.0 3.0 4.0) ("Bad" "x" "y"))
            var rb = new ResultBuffer().AddLispListBegin().AddLispKeyedValue("Name", "Roads").AddLispKeyedValue("Count", 2.6);
            // Each inner list is a key followed by its items: two numbers, three numbers, none,
            // four numbers, or texts.
            foreach (var list in new object[][] { ["Origin", 1.0, 2.0], ["Top", 1.0, 2.0, 3.0], ["Lone"], ["Four", 1.0, 2.0, 3.0, 4.0], ["Bad", "x", "y"] })
                list.Aggregate(rb.AddLispListBegin(), (r, item) => r.AddLispObject(item)).AddLispListEnd();
            rb.AddLispListEnd();

            // Only dotted values and lists of two or three numbers are kept. Two numbers read as a
            // Point2d and three as a Point3d; the other lists are dropped.
            Assert.Equal(new Dictionary<string, object> { ["Name"] = "Roads", ["Count"] = 2.6, ["Origin"] = new Point2d(1, 2), ["Top"] = new Point3d(1, 2, 3) },
                rb.ToDictionary());
            // Keys are matched regardless of case.
            Assert.Equal("Roads", rb.GetArgAt("NAME"));
            int value = 0;
            // The integer read takes 2.6 as 3.
            Assert.True(rb.GetIntegerArgAt("count", ref value));
            Assert.Equal(3, value);
            // A text value fails the integer read and leaves the ref argument unchanged.
            Assert.False(rb.GetIntegerArgAt("Name", ref value));
            Assert.Equal(3, value);
        }

        [Theory]
        [InlineData(LispDataType.Text, "Roads", 1, null)]
        [InlineData(LispDataType.Text, "Roads", 2, nameof(Strings.MapLayerCommands_ArgumentCountError))]
        [InlineData(LispDataType.Text, " ", 1, nameof(Strings.MapLayerCommands_EmptyTextError))]
        [InlineData(LispDataType.Int32, 5, 1, nameof(Strings.MapLayerCommands_InvalidParameterError))]
        public void BadArgumentAnsweredWithLispError(LispDataType type, object value, int required, string error)
        {
            var arguments = new ResultBuffer(new TypedValue((int)type, value));
            var results = new ResultBuffer();

            // The count is checked before the text, and && stops at the first failure. That
            // failure writes its error into results, so valid arguments leave results empty.
            Assert.Equal(error == null, arguments.HasValidArgumentCount(required, results) && arguments.HasValidTextArgument(0, results));
            // (nil ("Error" . message))
            var expected = error == null ? [] : new[] { LispDataType.Nil, LispDataType.ListBegin, LispDataType.Text, LispDataType.Text, LispDataType.DottedPair }
                .Zip(new[] { null, null, "Error", Strings.ResourceManager.GetString(error), null }, (t, v) => new TypedValue((int)t, v)).ToArray();
            Assert.Equal(expected, results.AsArray());
        }
    }
}
