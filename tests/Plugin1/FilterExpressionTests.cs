using System.Collections.Generic;
using System.Linq;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.FilterExpression;
using ArcGISForCad.Common.FeatureLayer.Condition;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Tests.Plugin1
{
    public class FilterExpressionTests
    {
        [Theory]
        [InlineData("8=A,B", false, "a1 b1 a2")]
        [InlineData("8=A;0=LINE", false, "a1")]
        [InlineData("8=A;Colour=1", false, "a1 a2")]  // a source that names no DXF code filters nothing
        [InlineData("8=A", true, "b1 c1")]
        public void FilterExpressionSelectsTheMatchingEntities(string conditions, bool notEqual, string expected)
        {
            // A new empty document, so the selection can only find the four entities made below.
            var document = Application.DocumentManager.Add("");
            var db = document.Database;
            var names = new Dictionary<ObjectId, string>();
            foreach (var layer in new[] { "A", "B", "C" })
                db.CreateAutoCadLayer(layer);
            db.UsingTransaction(tr =>
            {
                foreach (var (name, layer, entity) in new (string, string, Entity)[]
                {
                    ("a1", "A", new Line(Point3d.Origin, new Point3d(1, 0, 0))), ("b1", "B", new Line(Point3d.Origin, new Point3d(0, 1, 0))),
                    ("a2", "A", new Circle(Point3d.Origin, Vector3d.ZAxis, 1)), ("c1", "C", new Line(Point3d.Origin, new Point3d(1, 1, 0)))
                })
                {
                    entity.Layer = layer;
                    names[db.GetModelSpace(tr).AppendEntity(entity)] = name;
                    tr.AddNewlyCreatedDBObject(entity, true);
                }
            });
            // Each condition is "code=value" split at '='. A comma in the value lists several
            // accepted values, so "8=A,B" matches layers A and B.
            var parsed = conditions.Split(';').Select(c => c.Split('=')).Select(c => new Condition(c[0], c[1], notEqual ? Comparison.NotEqual : Comparison.Equal)).ToList();
            // A not-equal case holds a single condition, which Single enforces. Equal cases are
            // joined with AND.
            ConditionBase filter = notEqual ? parsed.Single() : new AndCondition(parsed);

            // The expected names follow the order the entities were appended: a1, b1, a2, c1.
            Assert.Equal(expected, string.Join(" ", document.Editor.GetIds(filter.ToSelectionFilter()).Select(id => names[id])));
        }
    }
}
