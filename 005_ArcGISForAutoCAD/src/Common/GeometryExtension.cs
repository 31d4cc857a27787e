/*
 * Converts drawing entities from AutoCAD and Civil 3D into the CommonData geometry model
 * (MapPoint, Part, Multipart and its segments), and converts that model back into AutoCAD curves.
 * On the way out, ToAfcGeometry(Entity) sorts entities by type. Curves go through
 * ToAfcGeometry(Curve), whose per-type converters emit true curve segments when IsSupportedAsCurve
 * allows it and otherwise sample the curve into straight segments. On the way back,
 * ToAutoCadGeometry(Multipart) turns each planar part into a lightweight polyline, Arc or Spline,
 * and each other part into a Polyline3d, densifying curved segments the target cannot hold. Parts
 * built here begin with a straight segment whose destination is the starting vertex, and both
 * directions depend on that shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.CommonData;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Polyline = ArcGISForCad.CommonData.Polyline;
using SegmentType = ArcGISForCad.CommonData.SegmentType;

namespace ArcGISForAutoCAD.Common
{
    internal static partial class GeometryExtension
    {
        /// <summary>
        /// Precision passed to Spline.ToPolyline when a Bezier segment is turned into vertices, in
        /// ToLwPolyline and in ToPolyline3D.
        /// </summary>
        private const int TessellationLevel = 50;

        /// <summary>
        /// Approximates a bulge arc from PolylineToAfcGeometry with straight segments, one point
        /// per whole degree of sweep, spread evenly from StartParam to EndParam inclusive. For a 90
        /// degree sweep there are 90 points and deltaParam is the parameter span divided by 89. A
        /// sweep under one degree gives zero points, so nothing is appended and the following
        /// segment connects directly.
        /// </summary>
        private static void AppendTessellatedArcToPart(Part part, Autodesk.AutoCAD.DatabaseServices.Arc arc)
        {
            // Create a new segment for each 1 degree increment.
            var numberOfPoints = Math.Floor(arc.TotalAngle / Math.PI * 180);
            var startParam = arc.StartParam;
            // The Math.Max keeps the divisor at least 1, so the single-point case does not divide
            // by zero.
            var deltaParam = (arc.EndParam - startParam) / Math.Max(1, numberOfPoints - 1);
            for (var i = 0; i < numberOfPoints; i++)
            {
                // A single point (a sweep of one to two degrees) goes on EndParam, so the arc's end
                // vertex is kept.
                var pointParam = numberOfPoints == 1 ? arc.EndParam : startParam + i * deltaParam;
                var point = arc.GetPointAtParameter(pointParam);
                var straightSegment = new StraightSegment
                {
                    Destination = point.ToAfcGeometry()
                };
                part.AppendSegment(straightSegment);
            }
        }

        /// <summary>
        /// True only when curves are enabled, the arc's normal points along +Z, and circular arcs
        /// are among the supported curve types. An arc with a -Z normal returns false and is
        /// tessellated by its callers.
        /// </summary>
        private static bool IsSupportedAsCurve(this Autodesk.AutoCAD.DatabaseServices.Arc arc)
        {
            if (Geometry.ShouldUseCurves)
            {
                if (arc.Normal.IsCodirectionalTo(Vector3d.ZAxis))
                {
                    return (Geometry.JsonSupportedCurveTypes.Contains(SupportedCurveType.esriGeometryCircularArc));
                }


            }

            return false;
        }

        /// <summary>
        /// Same test as for arcs. A full circle is reported as a circular arc type, because
        /// CircleToAfcGeometry emits it as an elliptical segment flagged IsCircularArc.
        /// </summary>
        private static bool IsSupportedAsCurve(this Autodesk.AutoCAD.DatabaseServices.Circle circle)
        {
            if (Geometry.ShouldUseCurves)
            {
                if (circle.Normal.IsCodirectionalTo(Vector3d.ZAxis))
                {
                    return (Geometry.JsonSupportedCurveTypes.Contains(SupportedCurveType.esriGeometryCircularArc));
                }
            }

            return false;
        }

        /// <summary>
        /// Ellipses need the elliptic arc type to be supported. Otherwise EllipseToAfcGeometry
        /// falls back to sampling.
        /// </summary>
        private static bool IsSupportedAsCurve(this Autodesk.AutoCAD.DatabaseServices.Ellipse ellipse)
        {
            if (Geometry.ShouldUseCurves)
            {
                if (ellipse.Normal.IsCodirectionalTo(Vector3d.ZAxis))
                {
                    return (Geometry.JsonSupportedCurveTypes.Contains(SupportedCurveType.esriGeometryEllipticArc));
                }
            }

            return false;
        }

        /// <summary>
        /// Emits the two-segment form that ToPlanarCadGeometry reads back as a single Arc: a
        /// straight segment to the start point, then a circular arc to the end point. The interior
        /// point is taken at the middle parameter, so for StartParam 0 and EndParam π it lies at
        /// π/2. Together with the start and end points it fixes the circle.
        /// </summary>
        private static Part ArcToAfcGeometry(Autodesk.AutoCAD.DatabaseServices.Arc arc)
        {
            if (!IsSupportedAsCurve(arc))
            {
                return CurveToTessellatedAfcGeometry(arc);
            }
            var part = new Part();
            var startSegment = new StraightSegment { Destination = arc.StartPoint.ToAfcGeometry() };
            var endSegment = new CircularArcSegment
            {
                Destination = arc.EndPoint.ToAfcGeometry(),
                InteriorPoint = arc.GetPointAtParameter((arc.StartParam + arc.EndParam) / 2).ToAfcGeometry()
            };
            part.AppendSegment(startSegment);
            part.AppendSegment(endSegment);
            return part;
        }

        /// <summary>
        /// Bulge is the tangent of a quarter of the sweep. A semicircle (π) gives tan(π/4) = 1 and
        /// a quarter arc gives about 0.414. The sign is negated only when the normal equals -Z,
        /// which marks the arc as clockwise when seen from above.
        /// </summary>
        private static double CalculateBulge(Autodesk.AutoCAD.DatabaseServices.Arc circularArc)
        {
            return Math.Tan(circularArc.TotalAngle / 4) * (circularArc.Normal == -Vector3d.ZAxis ? -1 : 1);
        }

        /// <summary>
        /// Emits a straight segment to the circle's start point followed by one elliptical segment
        /// marked as circular and not minor. On an AutoCAD circle the start and end points
        /// coincide, so that segment describes a full turn around CenterPoint. Its direction
        /// follows the sign of the normal's Z.
        /// </summary>
        private static Part CircleToAfcGeometry(Autodesk.AutoCAD.DatabaseServices.Circle circle)
        {
            if (!IsSupportedAsCurve(circle))
            {
                return CurveToTessellatedAfcGeometry(circle);
            }
            var part = new Part();
            var startSegment = new StraightSegment { Destination = circle.StartPoint.ToAfcGeometry() };
            var endSegment = new EllipticalArcSegment
            {
                Destination = circle.EndPoint.ToAfcGeometry(),
                CenterPoint = circle.Center.ToAfcGeometry(),
                IsMinor = false,
                IsClockWise = circle.Normal.Z < 0,
                IsCircularArc = true,
            };
            part.AppendSegment(startSegment);
            part.AppendSegment(endSegment);
            return part;
        }

        /// <summary>
        /// Samples the curve at 100 equal parameter steps starting at StartParam. The loop stops
        /// before EndParam, so the point at EndParam is not itself sampled. Because the loop test
        /// is param &lt; EndParam, an equal or reversed parameter range yields an empty Part.
        /// </summary>
        private static Part CurveToTessellatedAfcGeometry(Autodesk.AutoCAD.DatabaseServices.Curve curve)
        {
            var step = Math.Abs(curve.EndParam - curve.StartParam) / 100; ;
            var p = new Part();
            for (var param = curve.StartParam; param < curve.EndParam; param += step)
            {
                try
                {
                    var point = curve.GetPointAtParameter(param);
                    var straightSegment = new StraightSegment { Destination = point.ToAfcGeometry() };
                    p.AppendSegment(straightSegment);
                }
                catch
                {
                    // in some cases, valid parameters for curve still fail with an exception
                    // these are ignored
                }
            }

            return p;
        }

        /// <summary>
        /// When ellipses are supported, emits a straight segment to the start point plus one
        /// elliptical segment. IsMinor normalises the angular span into 0 to 2π before comparing it
        /// with π. For example, StartAngle 5 and EndAngle 1 give -4 + 2π ≈ 2.28, so the arc is
        /// minor, while a full ellipse (0 to 2π) is not. Rotation uses Atan of Y/X, giving an axis
        /// angle between -π/2 and π/2. When X is 0 the quotient is infinite and Atan returns ±π/2.
        /// </summary>
        private static Part EllipseToAfcGeometry(Autodesk.AutoCAD.DatabaseServices.Ellipse ellipse)
        {
            if (!IsSupportedAsCurve(ellipse))
            {
                return CurveToTessellatedAfcGeometry(ellipse);
            }

            var part = new Part();
            var startSegment = new StraightSegment { Destination = ellipse.StartPoint.ToAfcGeometry() };
            var endSegment = new EllipticalArcSegment
            {
                Destination = ellipse.EndPoint.ToAfcGeometry(),
                CenterPoint = ellipse.Center.ToAfcGeometry(),
                MajorAxis = ellipse.MajorRadius,
                IsMinor = (ellipse.EndAngle - ellipse.StartAngle < 0
                    ? ellipse.EndAngle - ellipse.StartAngle + 2 * Math.PI
                    : ellipse.EndAngle - ellipse.StartAngle) < Math.PI,
                IsClockWise = ellipse.Normal.Z < 0,
                Rotation = Math.Atan(ellipse.MajorAxis.Y / ellipse.MajorAxis.X),
                Ratio = ellipse.MinorRadius / ellipse.MajorRadius,
            };
            part.AppendSegment(startSegment);
            part.AppendSegment(endSegment);
            return part;
        }

        /// <summary>
        /// Converts the feature line through its base curve. The using block disposes that curve
        /// once the Part has been built, and the Part keeps only the copied coordinates.
        /// </summary>
        private static Part FeatureLineToAfcGeometry(Autodesk.Civil.DatabaseServices.FeatureLine featureLine)
        {
            using (var curve = featureLine.BaseCurve)
            {
                return curve.ToAfcGeometry();
            }
        }

        /// <summary>
        /// A line becomes two straight segments. The first sets the start vertex and the second
        /// draws the edge to the end point.
        /// </summary>
        private static Part LineToAfcGeometry(Autodesk.AutoCAD.DatabaseServices.Line line)
        {
            var part = new Part();
            part.AppendSegment(new StraightSegment { Destination = line.StartPoint.ToAfcGeometry() });
            part.AppendSegment(new StraightSegment { Destination = line.EndPoint.ToAfcGeometry() });
            return part;
        }

        /// <summary>
        /// Spline-fit and curve-fit 2D polylines are sampled, since their shape comes from fitting
        /// rather than from stored vertices and bulges. Other kinds are copied into a temporary
        /// lightweight Polyline so that their bulge arcs go through PolylineToAfcGeometry. The
        /// temporary polyline is disposed afterwards.
        /// </summary>
        private static Part Polyline2DToAfcGeometry(Autodesk.AutoCAD.DatabaseServices.Polyline2d polyline2D)
        {
            switch (polyline2D.PolyType)
            {
                case Poly2dType.CubicSplinePoly:
                case Poly2dType.QuadSplinePoly:
                case Poly2dType.FitCurvePoly:
                    return CurveToTessellatedAfcGeometry(polyline2D);

                default:
                    using (var pLine = new Autodesk.AutoCAD.DatabaseServices.Polyline())
                    {
                        pLine.ConvertFrom(polyline2D, false);
                        return PolylineToAfcGeometry(pLine);
                    }
            }
        }

        //vertices are collected from the Polyline, discarding fake and spline vertices
        private static IList<PolylineVertex3d> BuildPolylineVertex3ds(Polyline3d polyline3D, Database db)
        {
            var vertices = new List<PolylineVertex3d>();
            // Without a database the vertex ids cannot be opened, so an empty list is returned.
            if (db == null)
            {
                return vertices;
            }
            try
            {
                // Iterating a Polyline3d yields the ObjectIds of its vertex sub-entities, and each
                // must be opened through a transaction.
                using (var transaction = db.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId id in polyline3D)
                    {
                        // Null and erased vertex ids are skipped rather than opened.
                        if (id.IsNull || id.IsEffectivelyErased)
                        {
                            continue;
                        }
                        // We are solely reading data, no need to get write access
                        var vertex =
                            transaction.GetObject(id, OpenMode.ForRead, false, true) as PolylineVertex3d;
                        // Only simple vertices are kept, which drops the control and fit vertices
                        // of spline-fitted polylines.
                        if (vertex != null && vertex.VertexType == Vertex3dType.SimpleVertex)
                        {
                            // Each vertex is cloned so it stays usable after the transaction
                            // closes. The caller owns the clones and must dispose them.
                            vertices.Add((PolylineVertex3d)vertex.Clone());
                        }
                    }                    
                }
            }
            catch(Exception exception)
            {
                // Any failure is logged, and the vertices collected before it are still returned,
                // so the result can be a partial outline.
                exception.LogDebug();
            }
            return vertices;
        }

        /// <summary>
        /// Spline-fitted 3D polylines are sampled. Other kinds become one straight segment per
        /// simple vertex. When no vertex can be read the method returns null, which
        /// ToAfcGeometry(Entity) treats as no geometry. No closing segment is added here for closed
        /// polylines.
        /// </summary>
        private static Part Polyline3DToAfcGeometry(Autodesk.AutoCAD.DatabaseServices.Polyline3d polyline3D)
        {
            switch (polyline3D.PolyType)
            {
                case Poly3dType.CubicSplinePoly:
                case Poly3dType.QuadSplinePoly:
                    return CurveToTessellatedAfcGeometry(polyline3D);
                default:
                    var vertices = polyline3D.Database != null
                        ? BuildPolylineVertex3ds(polyline3D, polyline3D.Database)
                        : BuildPolylineVertex3ds(polyline3D);
                    if (!vertices.Any())
                    {
                        return null;
                    }
                    var part = new Part();
                    // Vertices are filtered again, so null entries and non-simple vertices from
                    // either overload are skipped.
                    foreach (var vertice in vertices)
                    {
                        if (vertice == null || vertice.VertexType != Vertex3dType.SimpleVertex)
                        {
                            continue;
                        }
                        part.AppendSegment(new StraightSegment() { Destination = vertice.Position.ToAfcGeometry() });
                    }
                    // The vertices read from the database are copies, released here.
                    if (polyline3D.Database != null)
                    {
                        foreach (var vertice in vertices)
                        {
                            vertice.Dispose();
                        }
                    }
                    return part;
            }
        }

        /// <summary>
        /// Starts the Part at StartPoint and then appends one destination per polyline segment.
        /// Line segments add their end point. Arc segments add a curve segment or a run of sampled
        /// points.
        /// </summary>
        private static Part PolylineToAfcGeometry(Autodesk.AutoCAD.DatabaseServices.Polyline polyline)
        {
            var part = new Part();
            // An open polyline with N vertices has N - 1 segments. A closed one has N, the last
            // running from vertex N - 1 back to vertex 0. A closed four-vertex polyline therefore
            // visits segments 0 to 3.
            var numberOfVertices = polyline.NumberOfVertices - (polyline.Closed ? 0 : 1);
            part.AppendSegment(new StraightSegment { Destination = polyline.StartPoint.ToAfcGeometry() });
            for (var i = 0; i < numberOfVertices; i++)
            {
                // Segment types other than Line and Arc (for example coincident or empty segments)
                // append nothing.
                switch (polyline.GetSegmentType(i))
                {
                    case Autodesk.AutoCAD.DatabaseServices.SegmentType.Line:
                        var lineSegment = polyline.GetLineSegmentAt(i);
                        part.AppendSegment(new StraightSegment { Destination = lineSegment.EndPoint.ToAfcGeometry() });
                        break;

                    case Autodesk.AutoCAD.DatabaseServices.SegmentType.Arc:
                        var circularArcSegment = polyline.GetArcSegmentAt(i);
                        //some circular arcs have a start angle and end angle which are relative to a different direction then their normals point
                        var plane = new Plane(circularArcSegment.Center, circularArcSegment.Normal);
                        // The reference vector's angle on a plane through the center with the same
                        // normal is added to both start and end angles, so the rebuilt Arc spans
                        // the same points as the polyline's arc segment.
                        var angleBetween = circularArcSegment.ReferenceVector.AngleOnPlane(plane);
                        var arc = new Autodesk.AutoCAD.DatabaseServices.Arc(circularArcSegment.Center, circularArcSegment.Normal,
                            circularArcSegment.Radius, circularArcSegment.StartAngle + angleBetween, circularArcSegment.EndAngle + angleBetween);
                        // Same choice as ArcToAfcGeometry. A +Z arc may become a curve segment,
                        // but an arc with a -Z normal, which is how clockwise bulges come out, is
                        // always sampled.
                        if (arc.IsSupportedAsCurve())
                        {
                            part.AppendSegment(new CircularArcSegment { Destination = arc.EndPoint.ToAfcGeometry(), InteriorPoint = arc.GetPointAtParameter((arc.StartParam + arc.EndParam) / 2).ToAfcGeometry() });
                        }
                        else
                        {
                            AppendTessellatedArcToPart(part, arc);
                        }
                        break;
                }
            }
            // A closed polyline gets an extra straight segment back to StartPoint.
            if (polyline.Closed)
            {
                part.AppendSegment(new StraightSegment { Destination = polyline.StartPoint.ToAfcGeometry() });
            }
            return part;
        }

        /// <summary>
        /// Rebuilds a circular arc segment as an Arc entity. Segments store only their end, so the
        /// start comes in as originPoint, normally the previous vertex. The three points define a
        /// CircularArc3d, and its angles are then shifted by the reference vector's offset, as in
        /// PolylineToAfcGeometry. CalculateBulge and ToPolyline3D then read TotalAngle, StartPoint,
        /// Normal and Center from this Arc.
        /// </summary>
        private static Autodesk.AutoCAD.DatabaseServices.Arc ToAutoCadGeometry(this CircularArcSegment arcSegment, Point3d originPoint)
        {
            var startPoint = originPoint;
            var interiorPoint = arcSegment.InteriorPoint.ToAutoCadGeometry();
            var endPoint = arcSegment.Destination.ToAutoCadGeometry();
            var arc = new Autodesk.AutoCAD.Geometry.CircularArc3d(startPoint, interiorPoint, endPoint);
            //somehow the curve created this way is shifted around, therefore angles need to be compensated
            var center = arc.Center;
            var radius = arc.Radius;
            var referenceCounterclockwise = arc.ReferenceVector;
            var normal = arc.Normal;
            var angleBetween = referenceCounterclockwise.AngleOnPlane(
                new Plane(center, normal));
            var startingAngle = arc.StartAngle;
            var endAngle = arc.EndAngle;
            var correctedArc = new Autodesk.AutoCAD.DatabaseServices.Arc(center, normal, radius, startingAngle + angleBetween, endAngle + angleBetween);
            return correctedArc;
        }

        /// <summary>
        /// Rebuilds a Bezier segment as a Spline. The spline is created from the origin and
        /// destination with arguments 3 and 1, then control points 1 and 2 are replaced by the
        /// segment's two control points.
        /// </summary>
        private static Autodesk.AutoCAD.DatabaseServices.Spline ToAutoCadGeometry(this BezierSegment bezierSegment, Point3d originPoint)
        {
            var controlPoints = new List<Point3d>
            {
                bezierSegment.FirstControlPoint.ToAutoCadGeometry(),
                bezierSegment.SecondControlPoint.ToAutoCadGeometry()
            };
            var destination = bezierSegment.Destination.ToAutoCadGeometry();
            var spline = new Autodesk.AutoCAD.DatabaseServices.Spline(new Point3dCollection(new[]
            {
                originPoint,
                destination
            }), 3, 1);
            // Z is spread over the two control points. With origin Z 0 and destination Z 10,
            // extrusion is 5, so the first control point is raised by 5 and the second by 10. The
            // offset is added to the control point's own Z.
            var extrusion = (destination.Z - originPoint.Z) / controlPoints.Count;
            for (var i = 0; i < controlPoints.Count; i++)
            {
                var point = controlPoints[i].Add(new Vector3d(0, 0, originPoint.Z + (i + 1) * extrusion));
                spline.SetControlPointAt(i + 1, point);
            }
            return spline;
        }

        /// <summary>
        /// Picks the AutoCAD type for a planar part. Fewer than two segments gives null, and more
        /// than two always gives a lightweight polyline. Exactly two segments is the
        /// start-plus-one-segment shape produced by ArcToAfcGeometry and similar methods. There the
        /// first destination is the origin, and the second segment's type decides between a
        /// polyline, an elliptical curve, an Arc and a Spline. Unknown types throw.
        /// </summary>
        private static Curve ToPlanarCadGeometry(this Part part, bool isPolygon)
        {
            var segments = part.Segments.ToList();
            if (segments.Count < 2)
            {
                return null;
            }
            if (segments.Count > 2)
            {
                return part.ToLwPolyline(isPolygon);
            }
            var originPoint = segments[0].Destination.ToAutoCadGeometry();
            switch (segments[1].Type)
            {
                case SegmentType.Straight:
                    return part.ToLwPolyline(isPolygon);
                case SegmentType.Elliptical:
                    return ((EllipticalArcSegment)segments[1]).ToAutoCadGeometry(originPoint);
                case SegmentType.Arc:
                    return ((CircularArcSegment)segments[1]).ToAutoCadGeometry(originPoint);
                case SegmentType.Bezier:
                    return ((BezierSegment)segments[1]).ToAutoCadGeometry(originPoint);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// A null point maps to the origin (0, 0, 0) rather than failing.
        /// </summary>
        public static Point3d ToAutoCadGeometry(this MapPoint mapPoint)
        {
            if (mapPoint == null)
            {
                return new Point3d();
            }
            return new Point3d(mapPoint.X, mapPoint.Y, mapPoint.Z);
        }

        /// <summary>
        /// Returns one entry per part, in part order. A planar part with fewer than two segments
        /// contributes a null entry, so callers must expect nulls in the list.
        /// </summary>
        public static List<Curve> ToAutoCadGeometry(this Multipart multipart, bool isPolygon = false)
        {
            var result = multipart.Parts.Select(part => part.IsPlanar
                    ? part.ToPlanarCadGeometry(isPolygon)
                    : part.ToPolyline3D(isPolygon))
                .ToList();
            return result;
        }

        /// <summary>
        /// Builds a lightweight polyline from a planar part. Every destination is projected to X
        /// and Y, and the part's Elevation supplies the shared Z. A straight segment adds a vertex
        /// with zero bulge. Arcs, elliptical segments and Bezier segments are converted as
        /// described below.
        /// </summary>
        public static Autodesk.AutoCAD.DatabaseServices.Polyline ToLwPolyline(this Part polyline, bool isClosed)
        {
            var lwPolyline = new Autodesk.AutoCAD.DatabaseServices.Polyline { Closed = isClosed };
            //planar points need to have the same elevation
            //and that elevation needs to be transferred to the polyline container
            lwPolyline.Elevation = polyline.Elevation;

            foreach (var segment in polyline.Segments)
            {
                // The start of the current segment is the polyline's last vertex so far. For the
                // first segment it is the origin, which only matters if that segment is not
                // straight.
                var lastPoint = lwPolyline.NumberOfVertices <= 0
                    ? new Point3d()
                    : lwPolyline.GetPoint3dAt(lwPolyline.NumberOfVertices - 1);
                var destination = segment.Destination.ToAutoCadGeometry();
                var destinationPoint2d = new Point2d(destination.X, destination.Y);
                switch (segment.Type)
                {
                    case SegmentType.Straight:
                        
                        lwPolyline.AddVertexAt(lwPolyline.NumberOfVertices, destinationPoint2d, 0, 0, 0);
                        break;
                    case SegmentType.Arc:
                        // A bulge belongs to the vertex where its segment starts. So the bulge is
                        // set on the current last vertex before the destination is added, and the
                        // arc runs from that vertex to the new one.
                        var bulge = CalculateBulge(((CircularArcSegment)segment).ToAutoCadGeometry(lastPoint));
                        lwPolyline.SetBulgeAt(lwPolyline.NumberOfVertices - 1, bulge);
                        lwPolyline.AddVertexAt(lwPolyline.NumberOfVertices, destinationPoint2d, 0, 0, 0);
                        break;
                    case SegmentType.Elliptical:
                        var convertedEllipticArc = ((EllipticalArcSegment)segment).ToAutoCadGeometry(lastPoint);
                        var param = convertedEllipticArc.StartParam;
                        // An elliptical segment becomes 30 vertices at equal parameter steps. The
                        // start point is skipped because it is already the last vertex. For
                        // StartParam 0 and EndParam 2π the vertices fall at π/15, 2π/15, up to 2π.
                        var paramStep = (convertedEllipticArc.EndParam - convertedEllipticArc.StartParam) / 30;
                        for (var i = 0; i < 30; i++)
                        {
                            var point = convertedEllipticArc.GetPointAtParameter(param + (i + 1) * paramStep);
                            var point2D = new Point2d(point.X, point.Y);
                            lwPolyline.AddVertexAt(lwPolyline.NumberOfVertices, point2D, 0, 0, 0);
                        }
                        break;

                    case SegmentType.Bezier:
                        var convertedSegment = (BezierSegment)segment;
                        var controlPoints = new List<Point3d>
                        {
                            convertedSegment.FirstControlPoint.ToAutoCadGeometry(),
                            convertedSegment.SecondControlPoint.ToAutoCadGeometry()
                        };
                        // A throwaway spline from the last vertex to the destination, with control
                        // points 1 and 2 replaced, is converted to a polyline. Its vertices are
                        // appended from index 0, and the spline is disposed afterwards.
                        using (var testSpline = new Autodesk.AutoCAD.DatabaseServices.Spline(new Point3dCollection(new[]
                        {
                            lastPoint,
                            destination
                        }), 3, 1))
                        {
                            for (var i = 0; i < controlPoints.Count; i++)
                            {
                                testSpline.SetControlPointAt(i + 1, controlPoints[i]);
                            }
                            
                            
                            // If the conversion does not yield a lightweight Polyline, the break
                            // leaves the switch and this segment adds no vertices, not even its
                            // destination.
                            if (!(testSpline.ToPolyline(TessellationLevel) is Autodesk.AutoCAD.DatabaseServices.Polyline testPolyline))
                            {
                                break;
                            }

                            for (var j = 0; j < testPolyline.NumberOfVertices; j++)
                            {
                                lwPolyline.AddVertexAt(lwPolyline.NumberOfVertices, testPolyline.GetPoint2dAt(j), 0, 0, 0);

                            }    

                        }
                        break;
                }
            }
            lwPolyline.RemoveTrailingDuplicates();
            return lwPolyline;
        }

        /// <summary>
        /// Builds a Polyline3d from a non-planar part, interpolating Z across curved segments. The
        /// first segment's destination is taken as the start, so an empty part makes First() throw.
        /// Each later segment appends points that end at or near its destination. Straight, arc,
        /// elliptical and Bezier segments are each densified as below.
        /// </summary>
        public static Polyline3d ToPolyline3D(this Part polyline, bool isClosed)
        {
            var points = new Point3dCollection();
            var startingPoint = polyline.Segments.First().Destination.ToAutoCadGeometry();
            points.Add(startingPoint);
            foreach (var segment in polyline.Segments.Skip(1))
            {
                var previousPoint = points[points.Count - 1];
                var destination = segment.Destination.ToAutoCadGeometry();
                switch (segment.Type)
                {
                    case SegmentType.Straight:
                        points.Add(destination);
                        break;
                    case SegmentType.Arc:
                        var curve = ((CircularArcSegment)segment).ToAutoCadGeometry(previousPoint);
                        var angle = curve.TotalAngle;
                        // Create a new segment for each 10 degree increment.
                        var numberOfPoints = Math.Max(1, (int)(Math.Abs(angle) * 180 / Math.PI / 10));
                        // The sweep is cut into whole 10 degree steps with at least one. A 90
                        // degree arc gives 9 points at 10 degree increments, and the ninth lands
                        // on the end.
                        var angleIncrement = Math.Abs(angle) / numberOfPoints;
                        // Elevation rises linearly from the previous point to the destination.
                        // With a Z change of 9 over 9 steps, each point is lifted by 1 more than
                        // the one before.
                        var deltaElevation = (destination.Z - previousPoint.Z) / numberOfPoints;
                        for (var i = 0; i < numberOfPoints; i++)
                        {
                            // Points come from rotating the arc's start point about its center and
                            // normal, always in the positive sense around that normal.
                            var point = curve.StartPoint.RotateBy((i + 1) * angleIncrement, curve.Normal, curve.Center);
                            var elevatedPoint = new Point3d(point.X, point.Y, point.Z + (i + 1) * deltaElevation);
                            points.Add(elevatedPoint);
                        }

                        break;
                    case SegmentType.Elliptical:
                        var convertedSegment = ((EllipticalArcSegment)segment).ToAutoCadGeometry(previousPoint);
                        // The normal is read from either an Ellipse or a Circle. If the converted
                        // segment is neither, it is null, and a null compares as not equal to +Z.
                        var normal = (convertedSegment as Ellipse)?.Normal ?? (convertedSegment as Circle)?.Normal;
                        // When the normal is +Z, sampling walks from EndParam toward StartParam.
                        // Otherwise it walks from StartParam to EndParam. For a +Z segment
                        // spanning 0 to π, the step is -π/30 and points run from 29π/30 down to 0.
                        var param = normal != Vector3d.ZAxis ? convertedSegment.StartParam : convertedSegment.EndParam;
                        var paramStep = ((normal != Vector3d.ZAxis? convertedSegment.EndParam : convertedSegment.StartParam) - param) / 30;
                        // The Z change is spread over the 30 sampled points, in the same way as
                        // for arcs.
                        var deltaZ = (destination.Z - previousPoint.Z) / 30;

                        for (var i = 0; i < 30; i++)
                        {
                            var point = convertedSegment.GetPointAtParameter(param + (i + 1) * paramStep);
                            var elevatedPoint = point.Add(Vector3d.ZAxis * (i + 1) * deltaZ);
                            points.Add(elevatedPoint);
                        }

                        break;
                    case SegmentType.Bezier:
                        var curveSpline = ((BezierSegment)segment).ToAutoCadGeometry(previousPoint);
                        // The spline is converted at TessellationLevel, and its grip points are
                        // used as the vertex list.
                        var polyForm = curveSpline.ToPolyline(TessellationLevel);
                        var polyFormCollection = new Point3dCollection();
                        polyForm.GetGripPoints(polyFormCollection, new IntegerCollection(), new IntegerCollection());
                        //shear off the first one, since it is a duplicate
                        for (var i = 1; i < polyFormCollection.Count; i++)
                        {
                            var polyPoint = polyFormCollection[i];
                            var curvePoint = new Point3d(polyPoint.X, polyPoint.Y, polyPoint.Z);
                            points.Add(curvePoint);
                        }

                        break;
                }
            }
            // Points repeated at the end are trimmed before the simple Polyline3d is created with
            // the requested closed flag.
            RemoveTrailingDuplicates(points, isClosed);
            return new Autodesk.AutoCAD.DatabaseServices.Polyline3d(Poly3dType.SimplePoly, points, isClosed);
        }
        
        /// <summary>
        /// Trims repeated points from the end of the list and never reduces it below two points.
        /// Lists of two or fewer points are left untouched.
        /// </summary>
        private static void RemoveTrailingDuplicates(Point3dCollection pointCollection, bool isClosed)
        {
            var count = pointCollection.Count;
            if (count <= 2)
            {
                return;
            }
            var start = pointCollection[0];
            var end = pointCollection[count - 1];
            // For a closed outline, trailing points equal to the first point are dropped, because
            // the closed flag already supplies the closing edge. For example, A, B, C, A becomes
            // A, B, C.
            if (isClosed)
            {                
                while (start.Equals(end))
                {
                    if (count <= 2)
                    {
                        return;
                    }
                    pointCollection.RemoveAt(count - 1);
                    count--;
                    end = pointCollection[count - 1];
                }
                return;
            }

            // For an open outline, the last point is dropped while it equals the point before it.
            // For example, A, B, C, C, C becomes A, B, C.
            var secondToLast = pointCollection[count - 2];
            while (secondToLast.Equals(end) && count >2)
            {
                pointCollection.RemoveAt(count - 1);
                count--;
                end = secondToLast;
                secondToLast = pointCollection[count - 2];
            }

        }
        
        /// <summary>
        /// Three outcomes are possible. A null cogo point gives an empty MapPoint, a readable point
        /// gives its location, and a point whose location throws gives null.
        /// </summary>
        public static MapPoint ToAfcGeometry(this Autodesk.Civil.DatabaseServices.CogoPoint cogoPoint)
        {
            try
            {
                return cogoPoint?.Location.ToAfcGeometry() ?? new MapPoint();
            }
            catch (Exception)
            {
                //on some points, an error is thrown since no location can be found on the civil point
                return null;
            }
        }

        /// <summary>
        /// A null point gives an empty MapPoint rather than null.
        /// </summary>
        public static MapPoint ToAfcGeometry(this DBPoint dbPoint)
        {
            return dbPoint?.Position.ToAfcGeometry() ?? new MapPoint();
        }

        /// <summary>
        /// Only the insertion position is used, so the block's contents are not converted.
        /// </summary>
        public static MapPoint ToAfcGeometry(this BlockReference blockReference)
        {
            return blockReference?.Position.ToAfcGeometry() ?? new MapPoint();
        }

        public static MapPoint ToAfcGeometry(this Point3d point3D)
        {
            return new MapPoint() { X = point3D.X, Y = point3D.Y, Z = point3D.Z };
        }

        /// <summary>
        /// Dispatches on the runtime type of the curve. Splines and any curve type not listed are
        /// sampled by CurveToTessellatedAfcGeometry. The Polyline3d path can return null.
        /// </summary>
        public static Part ToAfcGeometry(this Curve curve)
        {
            switch (curve)
            {
                case Autodesk.Civil.DatabaseServices.FeatureLine featureLine:
                    return FeatureLineToAfcGeometry(featureLine);

                case Autodesk.AutoCAD.DatabaseServices.Polyline2d polyline2D:
                    return Polyline2DToAfcGeometry(polyline2D);

                case Autodesk.AutoCAD.DatabaseServices.Polyline3d polyline3D:
                    return Polyline3DToAfcGeometry(polyline3D);

                case Autodesk.AutoCAD.DatabaseServices.Polyline polyline:
                    return PolylineToAfcGeometry(polyline);

                case Autodesk.AutoCAD.DatabaseServices.Arc arc:
                    return ArcToAfcGeometry(arc);

                case Autodesk.AutoCAD.DatabaseServices.Ellipse ellipse:
                    return EllipseToAfcGeometry(ellipse);

                case Autodesk.AutoCAD.DatabaseServices.Circle circle:
                    return CircleToAfcGeometry(circle);

                case Autodesk.AutoCAD.DatabaseServices.Line line:
                    return LineToAfcGeometry(line);

                case Autodesk.AutoCAD.DatabaseServices.Spline spline:
                    return CurveToTessellatedAfcGeometry(spline);

                default:
                    return CurveToTessellatedAfcGeometry(curve);
            }
        }

        /// <summary>
        /// Each Mline vertex becomes a straight segment. A closed Mline repeats vertex 0 at the
        /// end, and a null Mline gives null.
        /// </summary>
        public static Part ToAfcGeometry(this Mline mLine)
        {
            if (mLine == null)
            {
                return null;
            }
            var p = new Part();
            for (var vertex = 0; vertex < mLine.NumberOfVertices; vertex++)
            {
                var point = mLine.VertexAt(vertex);
                p.AppendSegment(new StraightSegment { Destination = point.ToAfcGeometry() });
            }
            if (mLine.IsClosed)
            {
                p.AppendSegment(new StraightSegment { Destination = mLine.VertexAt(0).ToAfcGeometry() });
            }

            return p;
        }

        /// <summary>
        /// Each member of the group is opened for read in the caller's transaction. Curves and
        /// Mlines each add one part, and other entities are skipped. A part that comes back null is
        /// skipped, but an empty part is still added.
        /// </summary>
        public static Multipart ToAfcGeometry(this Group group, bool isPolygon, Transaction transaction)
        {
            if(group == null)
            {
                return null;
            }

            Multipart multipart = isPolygon ? new Polygon() : new Polyline();
            foreach (var id in group.GetAllEntityIds())
            {
                var obj = transaction.GetObject(id, OpenMode.ForRead);
                var curve = obj as Curve;
                var ml = obj as Mline;

                Part shapPart = curve?.ToAfcGeometry() ?? ml?.ToAfcGeometry();
                if (shapPart != null)
                {
                    multipart.AddPart(shapPart);
                }
            }

            return multipart;
        }

        /// <summary>
        /// The outline of a 2D solid is built from its four corner points.
        /// </summary>
        public static Multipart ToAfcGeometry(this Solid solid, bool isPolygon, Transaction transaction)
        {
            if (solid == null)
            {
                return null;
            }

            Multipart result = isPolygon ? new Polygon() : new Polyline();
            var shapPart = new Part();
            var vertices = Enumerable.Range(0, 4).Select(index => solid.GetPointAt((short)index)).ToList();
            // Equal third and fourth corners mark a triangle.
            var isTriagle = vertices[2].Equals(vertices[3]);

            // A Solid stores its corners in crossed order, so the outline visits them as 0, 1, 3,
            // 2 and back to 0. A triangle skips corner 3 and runs 0, 1, 2, 0.
            shapPart.AppendSegment(new StraightSegment { Destination = vertices[0].ToAfcGeometry() });
            shapPart.AppendSegment(new StraightSegment { Destination = vertices[1].ToAfcGeometry() });
            if (!isTriagle)
            {
                shapPart.AppendSegment(new StraightSegment {Destination = vertices[3].ToAfcGeometry()});
            }
            shapPart.AppendSegment(new StraightSegment { Destination = vertices[2].ToAfcGeometry() });
            shapPart.AppendSegment(new StraightSegment { Destination = vertices[0].ToAfcGeometry() });

            result.AddPart(shapPart);
            return result;
        }

        /// <summary>
        /// A Face stores its corners in outline order, so they are visited as 0, 1, 2, 3 and back
        /// to 0. A triangle, where corners 2 and 3 coincide, runs 0, 1, 2, 0.
        /// </summary>
        public static Multipart ToAfcGeometry(this Face face, bool isPolygon, Transaction transaction)
        {
            if (face == null)
            {
                return null;
            }

            Multipart result = isPolygon ? new Polygon() : new Polyline();            var shapPart = new Part();
            var vertices = Enumerable.Range(0, 4).Select(index => face.GetVertexAt((short)index)).ToList();
            var isTriagle = vertices[2].Equals(vertices[3]);

            shapPart.AppendSegment(new StraightSegment { Destination = vertices[0].ToAfcGeometry() });
            shapPart.AppendSegment(new StraightSegment { Destination = vertices[1].ToAfcGeometry() });
            shapPart.AppendSegment(new StraightSegment { Destination = vertices[2].ToAfcGeometry() });
            if (!isTriagle)
            {
                shapPart.AppendSegment(new StraightSegment { Destination = vertices[3].ToAfcGeometry() });
            }
            shapPart.AppendSegment(new StraightSegment { Destination = vertices[0].ToAfcGeometry() });

            result.AddPart(shapPart);
            return result;
        }

        /// <summary>
        /// A trace uses the same crossed corner order as a Solid, 0, 1, 3, 2, 0. It always has five
        /// segments, with no triangle check.
        /// </summary>
        public static Multipart ToAfcGeometry(this Trace trace, bool isPolygon, Transaction transaction)
        {
            if (trace == null)
            {
                return null;
            }

            Multipart result = isPolygon ? new Polygon() : new Polyline();
            var shapPart = new Part();
            var vertices = Enumerable.Range(0, 4).Select(index => trace.GetPointAt((short)index)).ToList();

            shapPart.AppendSegment(new StraightSegment { Destination = vertices[0].ToAfcGeometry() });
            shapPart.AppendSegment(new StraightSegment { Destination = vertices[1].ToAfcGeometry() });
            shapPart.AppendSegment(new StraightSegment { Destination = vertices[3].ToAfcGeometry() });
            shapPart.AppendSegment(new StraightSegment { Destination = vertices[2].ToAfcGeometry() });
            shapPart.AppendSegment(new StraightSegment { Destination = vertices[0].ToAfcGeometry() });

            result.AddPart(shapPart);
            return result;
        }

        /// <summary>
        /// Main entry point. Points, block references and cogo points become a MapPoint. Curves and
        /// Mlines become a single-part Polygon or Polyline, depending on isPolygon. Any other
        /// entity, and any curve or Mline that yields no segments, gives null.
        /// </summary>
        public static Geometry ToAfcGeometry(this Entity entity, bool isPolygon = false)
        {
            if (entity == null)
            {
                return null;
            }

            if (entity is DBPoint pointEntity)
            {
                return pointEntity.ToAfcGeometry();
            }

            if (entity is BlockReference blockReference)
            {
                return blockReference.ToAfcGeometry();
            }

            if (entity is Curve curve)
            {
                Multipart geometry = isPolygon ? new Polygon() : new Polyline();
                var part = curve.ToAfcGeometry();
                // A null or empty part is reported as null, so callers never receive a multipart
                // without segments from this branch.
                if (part == null || !part.Segments.Any())
                {
                    return null;
                }

                geometry.AddPart(part);
                return geometry;
            }

            if (entity is Mline line)
            {
                Multipart geometry = isPolygon ? new Polygon() : new Polyline();
                var part = line.ToAfcGeometry();
                if (part == null || !part.Segments.Any())
                {
                    return null;
                }

                geometry.AddPart(part);
                return geometry;
            }

            if (entity is Autodesk.Civil.DatabaseServices.CogoPoint cogoPoint)
            {
                return cogoPoint.ToAfcGeometry();
            }

            return null;
        }
    }
}
