// Stand-in for the maker's GeoAPI provider (LANNOLOR.Services.Provider.GeoAPI), which is not here:
// converts service geometries to and from NetTopologySuite geometries.
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Services.GIS;
using NG = NetTopologySuite.Geometries;

namespace LANNOLOR.Services.Provider.GeoAPI
{
    /// <summary>
    /// Conversions between service geometries and GeoAPI / NetTopologySuite geometries.
    /// </summary>
    public static class Geometry
    {
        private static readonly NG.GeometryFactory _factory = new NG.GeometryFactory();

        /// <summary>
        /// Converts a service geometry into a GeoAPI geometry.
        /// </summary>
        public static global::GeoAPI.Geometries.IGeometry ToGeoAPIGeometry(IGeometry geometry)
        {
            return global::GisSharpBlog.NetTopologySuite.Geometries.Geometry.Wrap(ToNts(geometry));
        }

        internal static NG.Geometry ToNts(IGeometry geometry)
        {
            switch (geometry.Type)
            {
                case "Point":
                    return _factory.CreatePoint(_Coordinate(geometry.Coordinates));
                case "LineString":
                    return _factory.CreateLineString(_Coordinates(geometry.Coordinates));
                case "Polygon":
                    return _Polygon(geometry.Coordinates);
                case "MultiPoint":
                    return _factory.CreateMultiPointFromCoords(_Coordinates(geometry.Coordinates));
                case "MultiLineString":
                    return _factory.CreateMultiLineString(((List<List<Position>>)geometry.Coordinates)
                        .Select(l => _factory.CreateLineString(_Coordinates(l))).ToArray());
                case "MultiPolygon":
                    return _factory.CreateMultiPolygon(((List<List<List<Position>>>)geometry.Coordinates)
                        .Select(_Polygon).ToArray());
                default:
                    throw new System.NotSupportedException("Geometry is not supported.");
            }
        }

        internal static IGeometry FromNts(NG.Geometry geometry)
        {
            switch (geometry)
            {
                case NG.Point p:
                    return new Point(_Position(p.Coordinate));
                case NG.LineString l:
                    var line = new LineString();
                    line.Coordinates.AddRange(_Positions(l.Coordinates));
                    return line;
                case NG.Polygon p:
                    var polygon = new Polygon();
                    polygon.Coordinates.AddRange(_Rings(p));
                    return polygon;
                case NG.MultiPoint m:
                    var multiPoint = new MultiPoint();
                    multiPoint.Coordinates.AddRange(_Positions(m.Coordinates));
                    return multiPoint;
                case NG.MultiLineString m:
                    var multiLine = new MultiLineString();
                    multiLine.Coordinates.AddRange(m.Geometries.Select(g => _Positions(g.Coordinates)).ToList());
                    return multiLine;
                case NG.MultiPolygon m:
                    var multiPolygon = new MultiPolygon();
                    multiPolygon.Coordinates.AddRange(m.Geometries.Select(g => _Rings((NG.Polygon)g)).ToList());
                    return multiPolygon;
                default:
                    throw new System.NotSupportedException("Geometry type '" + geometry.GeometryType + "' is not supported.");
            }
        }

        private static NG.Coordinate _Coordinate(Position p) => new NG.Coordinate(p.X, p.Y);

        private static NG.Coordinate[] _Coordinates(List<Position> positions) => positions.Select(_Coordinate).ToArray();

        private static NG.Polygon _Polygon(List<List<Position>> rings)
        {
            return _factory.CreatePolygon(_factory.CreateLinearRing(_Coordinates(rings[0])),
                rings.Skip(1).Select(r => _factory.CreateLinearRing(_Coordinates(r))).ToArray());
        }

        private static Position _Position(NG.Coordinate c) => new Position(c.X, c.Y);

        private static List<Position> _Positions(NG.Coordinate[] coordinates) => coordinates.Select(_Position).ToList();

        private static List<List<Position>> _Rings(NG.Polygon polygon)
        {
            var rings = new List<List<Position>> { _Positions(polygon.Shell.Coordinates) };
            rings.AddRange(polygon.Holes.Select(h => _Positions(h.Coordinates)));
            return rings;
        }
    }
}
