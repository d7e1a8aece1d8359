// Stand-in for the maker's GIS service model (LANNOLOR.Services.GIS), which is not here: plain
// classes for geometries, features and feature collections, with the members the engine calls.
using System;
using System.Collections.Generic;

namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// A service geometry: Type names the kind, Coordinates holds a Position (Point), a list of
    /// positions (LineString, MultiPoint), a list of lists (Polygon rings, MultiLineString) or a
    /// list of polygons (MultiPolygon).
    /// </summary>
    public interface IGeometry
    {
        string Type { get; }

        dynamic Coordinates { get; }
    }

    /// <summary>
    /// A position with X, Y and an optional Z.
    /// </summary>
    public class Position
    {
        public Position(double x, double y)
        {
            X = x;
            Y = y;
        }

        public Position(double x, double y, double z) : this(x, y)
        {
            Z = z;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double? Z { get; set; }
    }

    public class Point : IGeometry
    {
        public Point(Position position)
        {
            Coordinates = position;
        }

        public string Type => "Point";

        public dynamic Coordinates { get; }
    }

    public class LineString : IGeometry
    {
        public string Type => "LineString";

        public dynamic Coordinates { get; } = new List<Position>();
    }

    public class Polygon : IGeometry
    {
        public string Type => "Polygon";

        public dynamic Coordinates { get; } = new List<List<Position>>();
    }

    public class MultiPoint : IGeometry
    {
        public string Type => "MultiPoint";

        public dynamic Coordinates { get; } = new List<Position>();
    }

    public class MultiLineString : IGeometry
    {
        public string Type => "MultiLineString";

        public dynamic Coordinates { get; } = new List<List<Position>>();
    }

    public class MultiPolygon : IGeometry
    {
        public string Type => "MultiPolygon";

        public dynamic Coordinates { get; } = new List<List<List<Position>>>();
    }

    /// <summary>
    /// An attribute column of a feature collection.
    /// </summary>
    public class Attribute
    {
        public Attribute(string name, Type dataType, int length)
        {
            Name = name;
            DataType = dataType;
            Length = length;
        }

        public string Name { get; }

        public Type DataType { get; }

        public int Length { get; }
    }

    /// <summary>
    /// A geometry with its attribute values by attribute name.
    /// </summary>
    public class Feature
    {
        public Feature(IGeometry geometry)
        {
            Geometry = geometry;
        }

        public IGeometry Geometry { get; set; }

        public Dictionary<string, object> AttributeValues { get; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// A named set of features sharing one attribute list.
    /// </summary>
    public class FeatureCollection<TId>
    {
        public FeatureCollection(TId id, string name)
        {
            Id = id;
            Name = name;
        }

        public TId Id { get; }

        public string Name { get; set; }

        public List<Attribute> Attributes { get; } = new List<Attribute>();

        public List<Feature> Features { get; } = new List<Feature>();

        public Dictionary<string, object> Metadata { get; } = new Dictionary<string, object>();
    }
}

namespace LANNOLOR.Services
{
    using LANNOLOR.Services.GIS;

    /// <summary>
    /// A geodatabase: its table names and one feature collection per table.
    /// </summary>
    public class GeodatabaseEntity
    {
        public GeodatabaseEntity(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public List<string> TableNames { get; } = new List<string>();

        public List<FeatureCollection<string>> FeatureCollections { get; } = new List<FeatureCollection<string>>();
    }
}
