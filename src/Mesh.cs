/*
 * Holds triangle mesh data as flat arrays and tracks the extent of vertex sets. RevitMesh derives
 * its element counts from array lengths: three values per vertex, normal and face, and two per UV.
 * Its copy constructor gives the new mesh its own arrays. BoundingBox grows its min and max
 * corners as packed xyz points are fed to it.
 */
namespace RevitConverter
{
    public class RevitMesh
    {
        public string GeoId { get; set; }

        // NOTE : Polymesh only have ONE material
        public string MatId { get; }

        public int NumberOfPoints { get; }

        public int[] FaceIdxArray { get; }

        public double[] VertexArray { get; }

        public int[] NormalFaceIndex { get; }

        public int NumberOfFacet { get; }

        public float[] UvArray { get; }

        public int NumberOfUVs { get; }

        public int[] UvFaceIndex { get; }

        public float[] NormalArray { get; }

        public int NumberOfNormals { get; }

        public RevitMesh(
            string geometryId,
            string materialId,
            int[] faceIdxArray,
            double[] vertexArray,
            int[] normalFaceIndex,
            float[] uvArray,
            int[] uvFaceIndex,
            float[] normalArray)
        {
            MatId = materialId;
            // Counts use integer division by the stride. For example, 12 vertex doubles give 4
            // points, and 13 would still give 4, since leftover values that do not fill a whole
            // entry are dropped.
            NumberOfPoints = vertexArray.Length / 3;
            NumberOfNormals = normalArray.Length / 3;
            NumberOfFacet = faceIdxArray.Length / 3;
            // UVs have two components per entry, so 10 floats give 5 UVs.
            NumberOfUVs = uvArray.Length / 2;

            // The arrays are kept by reference, so later changes the caller makes to them show up
            // in this mesh.
            FaceIdxArray = faceIdxArray;
            VertexArray = vertexArray;
            GeoId = geometryId;
            NormalFaceIndex = normalFaceIndex;
            UvArray = uvArray;
            UvFaceIndex = uvFaceIndex;
            NormalArray = normalArray;
        }

        public RevitMesh(RevitMesh mesh)
        {
            MatId = mesh.MatId;
            NumberOfPoints = mesh.NumberOfPoints;
            NumberOfFacet = mesh.NumberOfFacet;
            NumberOfUVs = mesh.NumberOfUVs;
            NumberOfNormals = mesh.NumberOfNormals;

            // Counts are copied rather than recomputed. Clone on these primitive arrays yields
            // element copies that the two meshes no longer share.
            FaceIdxArray = (int[])mesh.FaceIdxArray.Clone();
            VertexArray = (double[])mesh.VertexArray.Clone();
            GeoId = mesh.GeoId;
            NormalFaceIndex = (int[])mesh.NormalFaceIndex.Clone();
            NormalArray = (float[])mesh.NormalArray.Clone();
            UvArray = (float[])mesh.UvArray.Clone();
            UvFaceIndex = (int[])mesh.UvFaceIndex.Clone();
        }
    }

    public class BoundingBox
    {
        public double[] min = new double[3];
        public double[] max = new double[3];

        public BoundingBox()
        {
            // Starting inverted lets the first point set both corners. If no points are ever
            // added, min stays above max.
            min[0] = min[1] = min[2] = double.MaxValue;
            max[0] = max[1] = max[2] = double.MinValue;
        }

        /// <summary>
        /// Reads numVert * 3 entries laid out as x, y, z per point, so the array must hold at least
        /// that many values.
        /// </summary>
        public void IncludePoints(double[] pVertexArray, int numVert)
        {
            for (int i = 0; i < numVert; ++i)
                for (int j = 0; j < 3; ++j)
                {
                    double value = pVertexArray[i * 3 + j];
                    if (min[j] > value) min[j] = value;
                    if (max[j] < value) max[j] = value;
                }
        }
    }
}
