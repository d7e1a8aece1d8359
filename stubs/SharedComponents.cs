// Stand-in for the host's shared geometry helpers (LANNOLOR.Amelia.SharedComponents), which are
// not here: conversions between WKT, WKB, GeoAPI geometries and point lists, handed on to
// NetTopologySuite. The stand-in keeps user units, so the unit conversion is the identity.
using System.Collections.Generic;
using System.Linq;
using NG = NetTopologySuite.Geometries;
using NtsIO = NetTopologySuite.IO;
using GeoWrap = GisSharpBlog.NetTopologySuite.Geometries.Geometry;

namespace LANNOLOR.Amelia.SharedComponents
{
    /// <summary>
    /// A plain 2D point.
    /// </summary>
    public struct Point2D
    {
        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    /// <summary>
    /// Geometry conversions between WKT, WKB, GeoAPI geometries and point lists.
    /// </summary>
    public static class GeoAPIHelper
    {
        private static readonly NG.GeometryFactory _factory = new NG.GeometryFactory();

        public static string GetWKTFromWKB(byte[] wkb)
        {
            return wkb == null ? null : _ReadWkb(wkb).AsText();
        }

        public static byte[] GetWKBFromWKT(string wkt)
        {
            return new NtsIO.WKTReader().Read(wkt).AsBinary();
        }

        public static byte[] GetWKBPoint(Point2D point)
        {
            return _factory.CreatePoint(new NG.Coordinate(point.X, point.Y)).AsBinary();
        }

        public static byte[] GetWKBLinePoints(List<Point2D> points)
        {
            return _factory.CreateLineString(points.Select(p => new NG.Coordinate(p.X, p.Y)).ToArray()).AsBinary();
        }

        /// <summary>
        /// The points of a geometry: a polygon gives its shell. Null gives an empty list.
        /// </summary>
        public static List<Point2D> GetGeometryFromWKB(byte[] wkb)
        {
            if (wkb == null)
                return new List<Point2D>();
            var geometry = _ReadWkb(wkb);
            var coordinates = geometry is NG.Polygon polygon ? polygon.Shell.Coordinates : geometry.Coordinates;
            return coordinates.Select(c => new Point2D(c.X, c.Y)).ToList();
        }

        public static Point2D GetPointFromWKB(byte[] wkb)
        {
            var c = _ReadWkb(wkb).Coordinate;
            return new Point2D(c.X, c.Y);
        }

        public static List<Point2D> GetLinePointsFromWKB(byte[] wkb)
        {
            return GetGeometryFromWKB(wkb);
        }

        /// <summary>
        /// Reads WKT into a GeoAPI geometry; unreadable text throws, or gives null when throwOnError
        /// is false.
        /// </summary>
        public static GeoAPI.Geometries.IGeometry GetIGeometryFromWKT(string wkt, bool throwOnError)
        {
            try
            {
                return GeoWrap.Wrap(new NtsIO.WKTReader().Read(wkt));
            }
            catch (System.Exception)
            {
                if (throwOnError)
                    throw;
                return null;
            }
        }

        public static GeoAPI.Geometries.IGeometry GetIGeometryFromWKB(byte[] wkb)
        {
            return wkb == null ? null : GeoWrap.Wrap(_ReadWkb(wkb));
        }

        /// <summary>
        /// Geometry coordinates are kept in user units, so this returns the value unchanged.
        /// </summary>
        public static double ConvertGeoCoordicateToUserUnit(double value)
        {
            return value;
        }

        /// <summary>
        /// Builds the WKB of a point list: one point, a line, or a closed ring as a polygon.
        /// </summary>
        internal static byte[] GetWKBFromPoints(List<Point2D> points, string geometryType)
        {
            if (points == null || points.Count == 0)
                return null;
            var coordinates = points.Select(p => new NG.Coordinate(p.X, p.Y)).ToArray();
            switch (geometryType)
            {
                case "Point":
                    return _factory.CreatePoint(coordinates[0]).AsBinary();
                case "Polygon":
                    return _factory.CreatePolygon(coordinates).AsBinary();
                default:
                    return _factory.CreateLineString(coordinates).AsBinary();
            }
        }

        private static NG.Geometry _ReadWkb(byte[] wkb)
        {
            return new NtsIO.WKBReader().Read(wkb);
        }
    }
}
