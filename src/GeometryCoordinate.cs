using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitConverter
{
    /// <summary>
    /// Moves the vertices of a geometry around its own centre: origin_offset is added to the vertices,
    /// and offset_trans puts them back where the model has them.
    /// </summary>
    internal class GeometryCoordinate
    {
        public double[] origin_offset = new double[3];
        public Transform offset_trans = Transform.Identity;

        public static GeometryCoordinate AjustCoordinate(IEnumerable<RevitMesh> meshes)
        {
            var box = new BoundingBox();
            foreach (RevitMesh mesh in meshes)
            {
                box.IncludePoints(mesh.VertexArray, mesh.NumberOfPoints);
            }

            var coordinate = new GeometryCoordinate();
            for (int i = 0; i < 3; ++i)
            {
                coordinate.origin_offset[i] = -(box.min[i] + box.max[i]) / 2;
            }
            coordinate.offset_trans.Origin = new XYZ(-coordinate.origin_offset[0], -coordinate.origin_offset[1], -coordinate.origin_offset[2]);
            return coordinate;
        }
    }
}
