/*
 * Checks ImportGeoApi's conversions between WKT and service geometries, with and without a
 * projection. It also checks FunctionHelper expression validation against typed columns and
 * SQLValidation's filter, sort and distinct checks against a DataTable. Round trips compare text
 * exactly, so each expected WKT is written in the form the writer produces.
 */
using System.Collections.Generic;
using System.Data;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine;
using LANNOLOR.Amelia.Tools.ImportTool.ImportEngine.DataParser;
using LANNOLOR.MapSuite.Core;
using ProjNet.CoordinateSystems;
using Xunit;

namespace ImportEngine.Tests
{
    /// <summary>
    /// ImportGeoApi's geometry conversions, and the expression and SQL checks the mappings rest on.
    /// </summary>
    public class GeoApiTests
    {
        /// <summary>
        /// The cases cover each simple and multi type, including a polygon with a hole, so every
        /// part must survive the round trip.
        /// </summary>
        [Theory]
        [InlineData("POINT (1 2)")]
        [InlineData("LINESTRING (0 0, 1 1, 2 0)")]
        [InlineData("POLYGON ((0 0, 10 0, 10 10, 0 10, 0 0), (2 2, 3 2, 3 3, 2 2))")]
        [InlineData("MULTIPOINT ((0 0), (1 1))")]
        [InlineData("MULTILINESTRING ((0 0, 1 1), (2 2, 3 3))")]
        [InlineData("MULTIPOLYGON (((0 0, 1 0, 1 1, 0 0)), ((5 5, 6 5, 6 6, 5 5)))")]
        public void ServiceGeometryRoundTripsThroughWkt(string wkt)
        {
            var geometry = ImportGeoApi.GetServiceGeometryFromWKT(wkt);

            // A null projection writes the coordinates unchanged.
            Assert.Equal(wkt, ImportGeoApi.GetWKTFromServiceGeometry(null, geometry));
            Assert.Equal(geometry.Type, ImportGeoApi.GetServiceGeometryType(wkt));
        }

        [Fact]
        public void PointKeepsItsHeight()
        {
            Assert.Equal(3.0, (double?)ImportGeoApi.GetServiceGeometryFromWKT("POINT Z (1 2 3)").Coordinates.Z);
            // A 2D point has no Z, which reads as null rather than zero.
            Assert.Null((double?)ImportGeoApi.GetServiceGeometryFromWKT("POINT (1 2)").Coordinates.Z);
        }

        [Fact]
        public void ProjectionConvertsEveryVertex()
        {
            // Projects from WGS84 geographic coordinates to Web Mercator, and the projection is
            // opened before use.
            var projection = new PrjProjection(GeographicCoordinateSystem.WGS84.WKT, ProjectedCoordinateSystem.WebMercator.WKT);
            projection.Open();

            var wkt = ImportGeoApi.GetWKTFromServiceGeometry(projection, ImportGeoApi.GetServiceGeometryFromWKT("LINESTRING (0 0, 10 50)"));
            var end = ImportGeoApi.GetServiceGeometryFromWKT(wkt).Coordinates[1];

            // Checks the end vertex (10, 50) came out projected, to two decimal places.
            Assert.Equal(1113194.91, end.X, 2);
            Assert.Equal(6446275.84, end.Y, 2);
        }

        [Fact]
        public void UnknownWktTypeThrows()
        {
            Assert.Throws<System.Exception>(() => ImportGeoApi.GetServiceGeometryType("CIRCULARSTRING (0 0, 1 1, 2 0)"));
            // The text EMPTY gives a null type instead of throwing.
            Assert.Null(ImportGeoApi.GetServiceGeometryType("EMPTY"));
        }

        [Fact]
        public void ExpressionsAreCheckedAgainstColumnsAndExpectedType()
        {
            var columns = new Dictionary<string, DbType> { { "Depth", DbType.Double }, { "Name", DbType.String }, { "Count", DbType.Int32 } };

            Assert.True(FunctionHelper.ValidateExpression("Depth * Count", columns));
            // An Int32 expression is accepted where a double is expected, but a string column is
            // not.
            Assert.True(FunctionHelper.ValidateExpression("Count + 1", columns, typeof(double)));
            Assert.False(FunctionHelper.ValidateExpression("Depth *", columns));
            Assert.False(FunctionHelper.ValidateExpression("Missing + 1", columns));
            Assert.False(FunctionHelper.ValidateExpression("Name", columns, typeof(double)));
        }

        [Fact]
        public void SqlExpressionsAreCheckedAgainstTheTable()
        {
            var table = ConvertTests.NodeSource().Tables[0];

            Assert.True(SQLValidation.IsFilterExpressionValid(table, "Depth > 1 AND Name = 'b'", out _));
            Assert.True(SQLValidation.IsSortExpressionValid(table, "Depth DESC", out _));
            Assert.True(SQLValidation.IsDistinctExpressionValid(table, "Name", out _));
            Assert.False(SQLValidation.IsFilterExpressionValid(table, "Depth >>> 1", out var err));
            Assert.NotNull(err);
            // Nope is not a column, and one unknown name in a comma list makes the whole distinct
            // expression invalid.
            Assert.False(SQLValidation.IsSortExpressionValid(table, "Nope", out _));
            Assert.False(SQLValidation.IsDistinctExpressionValid(table, "Name,Nope", out _));
        }
    }
}
