// Stand-in for the GeoAPI geometry interfaces and the GisSharpBlog NetTopologySuite port that the
// engine was written against; neither is served. Every type here wraps a NetTopologySuite 2.6
// geometry and hands the work on to it.
using System.Linq;
using NG = NetTopologySuite.Geometries;
using NtsIO = NetTopologySuite.IO;

namespace GeoAPI.Geometries
{
    /// <summary>
    /// A coordinate.
    /// </summary>
    public interface ICoordinate
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
        double Distance(ICoordinate other);
    }

    /// <summary>
    /// A geometry.
    /// </summary>
    public interface IGeometry
    {
        string GeometryType { get; }
        ICoordinate[] Coordinates { get; }
        byte[] AsBinary();
        string AsText();
    }

    public interface IPoint : IGeometry
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
    }

    public interface ILineString : IGeometry
    {
        IPoint StartPoint { get; }
        IPoint EndPoint { get; }
    }

    public interface ILinearRing : ILineString
    {
    }

    public interface IPolygon : IGeometry
    {
        ILinearRing Shell { get; }
        ILinearRing[] Holes { get; }
    }

    /// <summary>
    /// A collection of geometries of one kind.
    /// </summary>
    public interface IGeometryCollection : IGeometry
    {
        int Count { get; }
        IGeometry this[int index] { get; }
        IGeometry[] Geometries { get; }
    }

    public interface IMultiPoint : IGeometryCollection
    {
    }

    public interface IMultiLineString : IGeometryCollection
    {
    }

    public interface IMultiPolygon : IGeometryCollection
    {
    }
}

namespace GisSharpBlog.NetTopologySuite.Geometries
{
    using GeoAPI.Geometries;

    /// <summary>
    /// A coordinate over a NetTopologySuite coordinate.
    /// </summary>
    public class Coordinate : ICoordinate
    {
        internal readonly NG.Coordinate Nts;

        public Coordinate(double x, double y)
        {
            Nts = new NG.Coordinate(x, y);
        }

        internal Coordinate(NG.Coordinate nts)
        {
            Nts = nts;
        }

        public double X => Nts.X;

        public double Y => Nts.Y;

        public double Z => Nts.Z;

        public double Distance(ICoordinate other)
        {
            return Nts.Distance(new NG.Coordinate(other.X, other.Y));
        }

        internal static NG.Coordinate[] ToNts(ICoordinate[] coordinates)
        {
            // Only X and Y are copied, so any Z of the given coordinates is lost, where the GeoAPI
            // and NetTopologySuite line constructors keep it.
            return coordinates.Select(c => new NG.Coordinate(c.X, c.Y)).ToArray();
        }
    }

    /// <summary>
    /// Base of the geometries: wraps a NetTopologySuite geometry.
    /// </summary>
    public abstract class Geometry : IGeometry
    {
        internal readonly NG.Geometry Nts;

        internal Geometry(NG.Geometry nts)
        {
            Nts = nts;
        }

        public string GeometryType => Nts.GeometryType;

        public ICoordinate[] Coordinates => Nts.Coordinates.Select(c => (ICoordinate)new Coordinate(c)).ToArray();

        public byte[] AsBinary() => Nts.AsBinary();

        public string AsText() => Nts.AsText();

        public override bool Equals(object obj)
        {
            return obj is Geometry other && Nts.EqualsExact(other.Nts);
        }

        public override int GetHashCode() => Nts.GetHashCode();

        public override string ToString() => AsText();

        /// <summary>
        /// Wraps a NetTopologySuite geometry in the wrapper of its kind.
        /// </summary>
        internal static IGeometry Wrap(NG.Geometry g)
        {
            switch (g)
            {
                case null: return null;
                case NG.Point p: return new PointWrapper(p);
                case NG.LinearRing r: return new LinearRing(r);
                case NG.LineString l: return new LineString(l);
                case NG.Polygon p: return new PolygonWrapper(p);
                case NG.MultiPoint m: return new MultiPointWrapper(m);
                case NG.MultiLineString m: return new MultiLineStringWrapper(m);
                case NG.MultiPolygon m: return new MultiPolygonWrapper(m);
                default: throw new System.NotSupportedException("Geometry type '" + g.GeometryType + "' is not supported.");
            }
        }

        internal static NG.Geometry Unwrap(IGeometry g) => ((Geometry)g).Nts;
    }

    internal sealed class PointWrapper : Geometry, IPoint
    {
        internal PointWrapper(NG.Point p) : base(p) { }

        public double X => ((NG.Point)Nts).X;

        public double Y => ((NG.Point)Nts).Y;

        public double Z => ((NG.Point)Nts).Z;
    }

    public class LineString : Geometry, ILineString
    {
        public LineString(ICoordinate[] coordinates) : this(new NG.LineString(Coordinate.ToNts(coordinates))) { }

        internal LineString(NG.LineString nts) : base(nts) { }

        public IPoint StartPoint => new PointWrapper(((NG.LineString)Nts).StartPoint);

        public IPoint EndPoint => new PointWrapper(((NG.LineString)Nts).EndPoint);
    }

    public class LinearRing : LineString, ILinearRing
    {
        public LinearRing(ICoordinate[] coordinates) : base(new NG.LinearRing(Coordinate.ToNts(coordinates))) { }

        internal LinearRing(NG.LinearRing nts) : base(nts) { }
    }

    internal sealed class PolygonWrapper : Geometry, IPolygon
    {
        internal PolygonWrapper(NG.Polygon p) : base(p) { }

        public ILinearRing Shell => new LinearRing(((NG.Polygon)Nts).Shell);

        public ILinearRing[] Holes => ((NG.Polygon)Nts).Holes.Select(h => (ILinearRing)new LinearRing(h)).ToArray();
    }

    internal abstract class CollectionWrapper : Geometry, IGeometryCollection
    {
        internal CollectionWrapper(NG.GeometryCollection c) : base(c) { }

        public int Count => Nts.NumGeometries;

        public IGeometry this[int index] => Wrap(Nts.GetGeometryN(index));

        public IGeometry[] Geometries => Enumerable.Range(0, Count).Select(i => this[i]).ToArray();
    }

    internal sealed class MultiPointWrapper : CollectionWrapper, IMultiPoint
    {
        internal MultiPointWrapper(NG.MultiPoint m) : base(m) { }
    }

    internal sealed class MultiLineStringWrapper : CollectionWrapper, IMultiLineString
    {
        internal MultiLineStringWrapper(NG.MultiLineString m) : base(m) { }
    }

    internal sealed class MultiPolygonWrapper : CollectionWrapper, IMultiPolygon
    {
        internal MultiPolygonWrapper(NG.MultiPolygon m) : base(m) { }
    }

    /// <summary>
    /// Creates geometries through the NetTopologySuite factory.
    /// </summary>
    public class GeometryFactory
    {
        private readonly NG.GeometryFactory _factory = new NG.GeometryFactory();

        public IPoint CreatePoint(ICoordinate coordinate)
        {
            // The point is built from X and Y only, so a Z on the coordinate is dropped, unlike
            // the NetTopologySuite factory given a 3D coordinate.
            return (IPoint)Geometry.Wrap(_factory.CreatePoint(new NG.Coordinate(coordinate.X, coordinate.Y)));
        }

        public ILineString CreateLineString(ICoordinate[] coordinates)
        {
            return (ILineString)Geometry.Wrap(_factory.CreateLineString(Coordinate.ToNts(coordinates)));
        }

        public IPolygon CreatePolygon(ILinearRing shell, ILinearRing[] holes)
        {
            var ntsHoles = holes.Select(h => (NG.LinearRing)Geometry.Unwrap(h)).ToArray();
            return (IPolygon)Geometry.Wrap(_factory.CreatePolygon((NG.LinearRing)Geometry.Unwrap(shell), ntsHoles));
        }

        public IMultiPoint CreateMultiPoint(ICoordinate[] coordinates)
        {
            return (IMultiPoint)Geometry.Wrap(_factory.CreateMultiPointFromCoords(Coordinate.ToNts(coordinates)));
        }

        public IMultiLineString CreateMultiLineString(ILineString[] lineStrings)
        {
            var lines = lineStrings.Select(l => (NG.LineString)Geometry.Unwrap(l)).ToArray();
            return (IMultiLineString)Geometry.Wrap(_factory.CreateMultiLineString(lines));
        }

        public IMultiPolygon CreateMultiPolygon(IPolygon[] polygons)
        {
            var nts = polygons.Select(p => (NG.Polygon)Geometry.Unwrap(p)).ToArray();
            return (IMultiPolygon)Geometry.Wrap(_factory.CreateMultiPolygon(nts));
        }
    }
}

namespace GisSharpBlog.NetTopologySuite.IO
{
    using GeoAPI.Geometries;
    using GisSharpBlog.NetTopologySuite.Geometries;

    /// <summary>
    /// Reads well-known text through the NetTopologySuite reader.
    /// </summary>
    public class WKTReader
    {
        public IGeometry Read(string wkt)
        {
            // Text of a plain GEOMETRYCOLLECTION makes Wrap throw NotSupportedException in this
            // stub, where the NetTopologySuite reader returns a GeometryCollection.
            return Geometry.Wrap(new NtsIO.WKTReader().Read(wkt));
        }
    }

    /// <summary>
    /// Writes well-known text through the NetTopologySuite writer.
    /// </summary>
    public class WKTWriter
    {
        public string Write(IGeometry geometry)
        {
            return new NtsIO.WKTWriter().Write(Geometry.Unwrap(geometry));
        }
    }
}
