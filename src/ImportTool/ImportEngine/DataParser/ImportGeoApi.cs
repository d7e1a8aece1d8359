/*
 * Converts geometries between the service's model, where a type name selects how the Coordinates
 * value is shaped (a Position, a list, or nested lists), and Well-Known Text, using
 * NetTopologySuite as the go-between. Going to WKT, each position can be reprojected through a
 * PrjProjection before the NTS geometry is built and written. Going from WKT, the text is parsed
 * and X/Y are copied back without any projection, and only a point keeps its Z.
 * GetServiceGeometryType reads just the type tag out of WKT text. One static factory, writer and
 * reader are shared by every call.
 */
using System;
using System.Collections.Generic;
using LANNOLOR.MapSuite.Core;
using LANNOLOR.Services.GIS;
using GeoAPI.Geometries;
using GisSharpBlog.NetTopologySuite.Geometries;
using GisSharpBlog.NetTopologySuite.IO;
using IGeometry = LANNOLOR.Services.GIS.IGeometry;
using Coordinate = GisSharpBlog.NetTopologySuite.Geometries.Coordinate;
using LinearRing = GisSharpBlog.NetTopologySuite.Geometries.LinearRing;
using LineString = GisSharpBlog.NetTopologySuite.Geometries.LineString;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser
{
    public class ImportGeoApi
    {
        #region Fields

        private static readonly GeometryFactory _geometryFactory = new GeometryFactory();
        private static readonly WKTWriter _wktWriter = new WKTWriter();
        private static readonly WKTReader _wktReader = new WKTReader();

        #endregion

        #region Private Method

        /// <summary>
        /// Treats the first ring as the shell and every later ring as a hole, so
        /// [[a,b,c,d,a],[e,f,g,e]] gives a five-point shell and one four-point hole. An empty outer
        /// list fails at index 0. Rings are passed on as given and never closed here, so each input
        /// ring must already end on its first position.
        /// </summary>
        private static IPolygon _GetPolygon(PrjProjection prjProjection, List<List<Position>> polygonPositions)
        {
            List<ICoordinate> shell = new List<ICoordinate>();
            List<ILinearRing> holes = new List<ILinearRing>();
            polygonPositions[0].ForEach(x => shell.Add(_GetPositionCoordinate(prjProjection, x)));
            for (int i = 1; i < polygonPositions.Count; i++)
            {
                List<Position> holePositions = polygonPositions[i];
                List<ICoordinate> holeCoors = new List<ICoordinate>();
                holePositions.ForEach(x => holeCoors.Add(_GetPositionCoordinate(prjProjection, x)));
                holes.Add(new LinearRing(holeCoors.ToArray()));

            }
            IPolygon polygon = _geometryFactory.CreatePolygon(new LinearRing(shell.ToArray()), holes.ToArray());
            return polygon;
        }

        /// <summary>
        /// With no projection the raw X and Y pass through unchanged; otherwise the pair is
        /// converted to the external projection. Any Z on the position is dropped in both cases.
        /// </summary>
        private static Coordinate _GetPositionCoordinate(PrjProjection prjProjection, Position pos)
        {
            if (prjProjection != null)
            {
                ThinkGeo.MapSuite.Core.Vertex vertex = prjProjection.ConvertToExternalProjection(pos.X, pos.Y);
                return new Coordinate(vertex.X, vertex.Y);
            }
            else
            {
                return new Coordinate(pos.X, pos.Y);
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// The match on Type is exact and case-sensitive, so "point" or "Polygon " falls to the
        /// default branch and throws NotSupportedException. The shape read from Coordinates in each
        /// case must fit that type, or the assignment fails at runtime.
        /// </summary>
        public static string GetWKTFromServiceGeometry(PrjProjection prjProjection,IGeometry geometry)
        {
            String wellKnownText;
            switch (geometry.Type)
            {
                case "Point":
                    { 
                        Position pos = geometry.Coordinates;
                        IPoint point =  _geometryFactory.CreatePoint(_GetPositionCoordinate(prjProjection, pos));                        
                        wellKnownText = _wktWriter.Write(point);
                        break;
                    }
                case "LineString":
                    {
                        List<Position> positions = geometry.Coordinates;
                        List<ICoordinate> coordinates = new List<ICoordinate>();
                        positions.ForEach(x =>  coordinates.Add(_GetPositionCoordinate(prjProjection, x)));
                        ILineString lineString = _geometryFactory.CreateLineString(coordinates.ToArray());
                        wellKnownText = _wktWriter.Write(lineString);
                        break;
                    }
                case "Polygon":
                    {
                        // Builds the polygon the same way _GetPolygon does: index 0 is the shell
                        // and indexes 1 onward are holes.
                        List<List<Position>> polygonPositions = geometry.Coordinates;
                        List<ICoordinate> shell = new List<ICoordinate>();
                        List<ILinearRing> holes = new List<ILinearRing>();
                        polygonPositions[0].ForEach(x => shell.Add(_GetPositionCoordinate(prjProjection, x)));
                        for (int i = 1; i < polygonPositions.Count; i++)
                        {
                            List<Position> holePositions = polygonPositions[i];
                            List<ICoordinate> holeCoors = new List<ICoordinate>();
                            holePositions.ForEach(x => holeCoors.Add(_GetPositionCoordinate(prjProjection, x)));
                            holes.Add(new LinearRing(holeCoors.ToArray()));

                        }
                        IPolygon polygon = _geometryFactory.CreatePolygon(new LinearRing(shell.ToArray()), holes.ToArray());
                        wellKnownText = _wktWriter.Write(polygon);
                        break;
                    }
                // Each position becomes one point of the multipoint, in input order.
                case "MultiPoint":
                    {
                        List<Position> positions = geometry.Coordinates;
                        List<ICoordinate> coordinates = new List<ICoordinate>();
                        positions.ForEach(x => coordinates.Add(_GetPositionCoordinate(prjProjection, x)));
                        IMultiPoint multiPoint = _geometryFactory.CreateMultiPoint(coordinates.ToArray());                        
                        wellKnownText = _wktWriter.Write(multiPoint);
                        break;
                    }
                case "MultiLineString":
                    {
                        List<List<Position>> multiLinePositions = geometry.Coordinates;
                        List<ILineString> lineStrings = new List<ILineString>();
                        // Each inner list becomes one LineString, and the order of the lines is
                        // kept.
                        multiLinePositions.ForEach(x =>
                        {
                            List<ICoordinate> lineCoordinates = new List<ICoordinate>();
                            foreach (var item in x)
                            {
                                lineCoordinates.Add(_GetPositionCoordinate(prjProjection, item));
                            }
                            lineStrings.Add(new LineString(lineCoordinates.ToArray()));
                        });
                        
                        IMultiLineString multiLineString = _geometryFactory.CreateMultiLineString(lineStrings.ToArray());
                        wellKnownText = _wktWriter.Write(multiLineString);
                        break;
                    }
                case "MultiPolygon":
                    {
                        List<IPolygon> polygons = new List<IPolygon>();
                        List<List<List<Position>>> multipolygonPositions = geometry.Coordinates;
                        // Each element is the ring list of one polygon (shell first, then holes),
                        // so the polygon is built by _GetPolygon.
                        multipolygonPositions.ForEach(x =>
                        {
                            polygons.Add( _GetPolygon(prjProjection, x));
                        });
                        
                        IMultiPolygon multiPolygon = _geometryFactory.CreateMultiPolygon(polygons.ToArray());
                        wellKnownText = _wktWriter.Write(multiPolygon);
                        break;
                    }
                default:
                    throw new NotSupportedException("Geometry is not supported.");
            }

            return wellKnownText;
        }

        /// <summary>
        /// The checks are substring tests and are case-sensitive, so their order matters.
        /// "MULTIPOLYGON(...)" also contains "POLYGON" and "MULTIPOINT(1 2)" also contains "POINT",
        /// so each multi form must be tested before its single form. A type tag wins over EMPTY:
        /// "POLYGON EMPTY" returns "Polygon". "GEOMETRYCOLLECTION(POINT(1 2))" returns "Point"
        /// because only the substring is checked.
        /// </summary>
        public static string GetServiceGeometryType(string wellKnownText)
        {
            if (wellKnownText.Contains("MULTIPOLYGON"))
            {
                return "MultiPolygon";
            }
            else if (wellKnownText.Contains("MULTILINESTRING"))
            {
                return "MultiLineString";
            }
            else if (wellKnownText.Contains("MULTIPOINT"))
            {
                return "MultiPoint";
            }
            else if (wellKnownText.Contains("POLYGON"))
            {
                return "Polygon";
            }
            else if (wellKnownText.Contains("LINESTRING"))
            {
                return "LineString";
            }
            else if (wellKnownText.Contains("POINT"))
            {
                return "Point";
            }
            else if (wellKnownText.Contains("EMPTY"))
            {
                // Reached only by text that has no known type tag but contains EMPTY.
                return null;
            }
            else
            {
                throw new Exception("Not supported Well-Known Text.");
            }
        }

        /// <summary>
        /// The layout of the result matches what GetWKTFromServiceGeometry reads, so a value can be
        /// converted to WKT and back. The trip back takes no projection, though, so it returns
        /// projected coordinates when a projection was used on the way out.
        /// </summary>
        public static IGeometry GetServiceGeometryFromWKT(String wkt)
        {

            GeoAPI.Geometries.IGeometry geometry = _wktReader.Read(wkt);

            IGeometry serviceGeometry;

            if (geometry is IPoint)
            {
                Position position = _PointFromGeometry(geometry as IPoint);
                serviceGeometry = new LANNOLOR.Services.GIS.Point(position);
            }
            else if (geometry is ILineString)
            {
                serviceGeometry = new LANNOLOR.Services.GIS.LineString();
                // Coordinates gives the vertices of the line in order; Z is not copied.
                foreach (ICoordinate coordinate in geometry.Coordinates)
                {
                    serviceGeometry.Coordinates.Add(new Position(coordinate.X, coordinate.Y));
                }
            }
            else if (geometry is IPolygon)
            {
                // The shell is added before the holes, so index 0 is the shell, the same layout
                // _GetPolygon expects.
                serviceGeometry = new LANNOLOR.Services.GIS.Polygon();
                List<Position> shell = new List<Position>();
                foreach (ICoordinate coordinate in ((IPolygon)geometry).Shell.Coordinates)
                {
                    shell.Add(new Position(coordinate.X, coordinate.Y));
                }
                serviceGeometry.Coordinates.Add(shell);
                // Each hole becomes one further list after the shell, and no closure check is made
                // here.
                foreach (ILineString hole in ((IPolygon)geometry).Holes)
                {
                    List<Position> holePositions = new List<Position>();
                    foreach (ICoordinate coordinate in hole.Coordinates)
                    {
                        holePositions.Add(new Position(coordinate.X, coordinate.Y));
                    }
                    serviceGeometry.Coordinates.Add(holePositions);

                }

            }
            else if (geometry is IMultiPoint)
            {
                serviceGeometry = new LANNOLOR.Services.GIS.MultiPoint();
                // Every coordinate of the multipoint becomes one position in a flat list.
                foreach (ICoordinate coordinate in geometry.Coordinates)
                {
                    serviceGeometry.Coordinates.Add(new Position(coordinate.X, coordinate.Y));
                }
            }
            else if (geometry is IMultiLineString)
            {
                serviceGeometry = new LANNOLOR.Services.GIS.MultiLineString();
                // Each member line adds its own list, so the result keeps one list per line.
                foreach (GeoAPI.Geometries.IGeometry geo in ((IMultiLineString)geometry).Geometries)
                {
                    List<Position> positions = new List<Position>();
                    foreach (ICoordinate coordinate in geo.Coordinates)
                    {
                        positions.Add(new Position(coordinate.X, coordinate.Y));
                    }
                    serviceGeometry.Coordinates.Add(positions);
                }
            }
            else if (geometry is IMultiPolygon)
            {
                serviceGeometry = new LANNOLOR.Services.GIS.MultiPolygon();
                foreach (GeoAPI.Geometries.IGeometry geo in ((IMultiPolygon)geometry).Geometries)
                {
                    // Each member of a multipolygon is cast to IPolygon, and its rings are
                    // gathered into one list: the shell first, then the holes.
                    IPolygon multipolygon = (IPolygon)geo;
                    List<List<Position>> multipolygonPositions = new List<List<Position>>();
                    List<Position> shell = new List<Position>();
                    foreach (ICoordinate coordinate in multipolygon.Shell.Coordinates)
                    {
                        shell.Add(new Position(coordinate.X, coordinate.Y));
                    }
                    multipolygonPositions.Add(shell);

                    foreach (ILinearRing hole in multipolygon.Holes)
                    {
                        // A hole is copied only when its start and end points compare equal.
                        // Otherwise it is dropped without notice and the polygon keeps its shell
                        // and its other holes. The single-polygon branch above makes no such
                        // check.
                        if (hole.StartPoint.Equals(hole.EndPoint))
                        {
                            List<Position> holes = new List<Position>();
                            foreach (ICoordinate coordinate in hole.Coordinates)
                            {
                                holes.Add(new Position(coordinate.X, coordinate.Y));
                            }
                            multipolygonPositions.Add(holes);
                        }
                    }
                    // Each polygon adds one nested list, giving the three-level shape that the
                    // MultiPolygon case of GetWKTFromServiceGeometry reads.
                    serviceGeometry.Coordinates.Add(multipolygonPositions);
                }
            }
            else
            {
                // Any other parsed type, such as a geometry collection, ends here with its type
                // name in the message.
                throw new NotSupportedException(String.Format("Geometry type '{0}' is not supported.", geometry.GeometryType));
            }

            return serviceGeometry;
        }
       
        #endregion

        #region Private Method

        /// <summary>
        /// Called by GetServiceGeometryFromWKT only for points; every other branch there copies X
        /// and Y alone.
        /// </summary>
        private static Position _PointFromGeometry(IPoint point)
        {
            // Z is taken only when the point has one; otherwise the position is two-dimensional.
            if (!double.IsNaN(point.Z))
                return new Position(point.X, point.Y, point.Z);
            return new Position(point.X, point.Y);
        }

        #endregion
    }
}
