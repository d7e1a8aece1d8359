// Stand-ins for ThinkGeo's Vertex and the maker's projection wrapper (LANNOLOR.MapSuite.Core),
// which are not here. The projection is handed on to ProjNET: source WKT to destination WKT.
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace ThinkGeo.MapSuite.Core
{
    /// <summary>
    /// A plain X/Y vertex.
    /// </summary>
    public struct Vertex
    {
        public Vertex(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }
}

namespace LANNOLOR.MapSuite.Core
{
    using ThinkGeo.MapSuite.Core;

    /// <summary>
    /// Converts coordinates from a source projection to a destination projection, both given as
    /// well-known text (.prj contents).
    /// </summary>
    public class PrjProjection
    {
        private readonly string _sourcePrj;
        private readonly string _destinationPrj;
        private ICoordinateTransformation _transformation;

        public PrjProjection(string sourcePrj, string destinationPrj)
        {
            _sourcePrj = sourcePrj;
            _destinationPrj = destinationPrj;
        }

        public void Open()
        {
            var factory = new CoordinateSystemFactory();
            var source = (CoordinateSystem)factory.CreateFromWkt(_sourcePrj);
            var destination = (CoordinateSystem)factory.CreateFromWkt(_destinationPrj);
            _transformation = new CoordinateTransformationFactory().CreateFromCoordinateSystems(source, destination);
        }

        public Vertex ConvertToExternalProjection(double x, double y)
        {
            if (_transformation == null)
                Open();
            var (tx, ty) = _transformation.MathTransform.Transform(x, y);
            return new Vertex(tx, ty);
        }
    }
}
