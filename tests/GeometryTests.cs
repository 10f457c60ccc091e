/*
 * Checks the geometry the converter prints: one instance per element, family-type meshes shared
 * through geometry records, the fields of each mesh, and the objects produced by each combine
 * option. Placed turns a geometry's 12-number transform and its mesh's vertices into world points.
 * The last two tests call CombineHelper, Util and GeometryCoordinate in process, without running
 * an import.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace RevitConverter.Tests
{
    public class GeometryTests
    {
        /// <summary>
        /// The invariant culture makes '.' the decimal point whatever the culture of the test
        /// machine.
        /// </summary>
        private static double[] Numbers(string list) => list.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();

        // Where 3ds Max puts the vertices of a geometry: its sub-geometry transform applied to the mesh it refers to
        private static IEnumerable<string> Placed(Import import, string instanceName)
        {
            // A geometry record names its instance in "subname" and the mesh it uses in "sub".
            var geometry = import.Of("geometry").Single(g => Import.Get(g, "subname") == instanceName);
            var mesh = import.Of("mesh").Single(m => Import.Get(m, "id") == Import.Get(geometry, "sub"));
            double[] t = Numbers(Import.Get(geometry, "subtransform"));
            double[] v = Numbers(Import.Get(mesh, "vertices"));
            for (int i = 0; i < v.Length; i += 3)
            {
                // The transform is four columns of three: X basis, Y basis, Z basis and origin;
                // e.g. t=0,1,0,-1,0,0,0,0,1,10,0,0 and vertex (1,2,3) give (0-2+0+10, 1+0+0+0,
                // 0+0+3+0) = (8,1,3), rounded to three places.
                yield return string.Join(",", Enumerable.Range(0, 3).Select(j => System.Math.Round(t[j] * v[i] + t[3 + j] * v[i + 1] + t[6 + j] * v[i + 2] + t[9 + j], 3)));
            }
        }

        [Fact]
        public void SampleGivesAnInstancePerElementAndSharesTheFamilyTypeGeometry()
        {
            var import = Import.Run("sample.model", "viewToUse=0\nunitScaleFator=0.5\nimportMaterial=1");

            Assert.Equal(0, import.ExitCode);
            // Instance names end in "[id]"; the text between '[' and ']' is taken and sorted, so
            // the four elements appear as 1, 2, 40 and 41.
            Assert.Equal(new[] { "1", "2", "40", "41" }, import.Of("instance").Select(i => Import.Get(i, "name").Split('[')[1].TrimEnd(']')).OrderBy(n => n));
            Assert.Single(import.Of("mesh"), m => Import.Get(m, "id") == "[-1,30]");
            // Both tables point at the single "[-1,30]" mesh, and the next two asserts show each
            // one placing it somewhere else.
            Assert.Equal(2, import.Of("geometry").Count(g => Import.Get(g, "sub") == "[-1,30]"));
            Assert.Equal(new[] { "10,10,5", "18,10,5", "18,15,5", "10,15,5" }, Placed(import, "Table 1200x750 [40]"));
            Assert.Equal(new[] { "24,10,5", "24,18,5", "19,18,5", "19,10,5" }, Placed(import, "Table 1200x750 [41]"));
            Assert.Contains(import.Of("asset"), a => Import.Get(a, "name") == "Concrete" && Import.Get(a, "definition") == "PrismGeneric");
        }

        [Fact]
        public void MeshesCarryNormalsByDistributionUVsMaterialsAndMirroredFacesFlipped()
        {
            var import = Import.Run("geometry.model", "viewToUse=0\nunitScaleFator=1");

            var panel = import.Of("mesh").Single(m => Import.Get(m, "id") == "[-1,30]");
            Assert.Equal("Steel", Import.Get(panel, "material"));
            // Placed below runs the panel from x 3 to x 2, a mirror, and the face order comes out
            // as 0,2,1 rather than 0,1,2.
            Assert.Equal("0,2,1", Import.Get(panel, "faces"));
            Assert.Equal("0,2,1", Import.Get(panel, "normalfaces"));
            Assert.Equal("0,0,1,0,0,1", Import.Get(panel, "uvs"));
            Assert.Equal(new[] { "3,0,0", "2,0,0", "3,1,0" }, Placed(import, "Panel P [1]"));
            // The wall mesh id ends with the wall's element id 2.
            var wall = import.Of("mesh").Single(m => Import.Get(m, "id").EndsWith(",2]"));
            Assert.Equal("Generic", Import.Get(wall, "material"));
            // The double space in the name is checked exactly as printed.
            Assert.Contains(import.Of("instance"), i => Import.Get(i, "name") == "Walls  [2]");
            // Six indexes for two triangles, all 0: every corner uses the normal at index 0.
            Assert.Equal("0,0,0,0,0,0", Import.Get(wall, "normalfaces"));
        }

        /// <summary>
        /// Each case gives the combine mode, the filter picked, the filters offered in "filters"
        /// records and the names expected for the combined objects; mode 6 with no filter yields
        /// one object named after the .rvt file.
        /// </summary>
        [Theory]
        [InlineData(1, "Walls", "Walls|Furniture", "Walls")]
        [InlineData(2, "1200x750", "Generic - 200mm|1200x750", "1200x750")]
        [InlineData(3, "Concrete", "Concrete|Oak", "Concrete")]
        [InlineData(4, "Furniture (1)", "Walls (1)|Furniture (1)", "Furniture_Oak")]
        [InlineData(5, "Generic - 200mm (1)", "Generic - 200mm (1)|1200x750 (1)", "Generic - 200mm_Concrete")]
        [InlineData(6, "", "", "model.rvt")]
        public void CombinedObjectsAreThePickedFilters(int mode, string picked, string offered, string objects)
        {
            var import = Import.Run("sample.model", $"viewToUse=0\ncombineOption={mode}\nfilters={picked}");

            Assert.Equal(0, import.ExitCode);
            // Filter names come from repeated "filter" fields across all filters records, kept in
            // print order.
            Assert.Equal(offered, string.Join("|", import.Of("filters").SelectMany(f => Import.All(f, "filter"))));
            Assert.Equal(objects, string.Join("|", import.Of("instance").Select(i => Import.Get(i, "name"))));
            // Each combined object must yield exactly one instance and one mesh, the mesh id equal
            // to the instance name.
            Assert.Equal(objects, string.Join("|", import.Of("mesh").Select(m => Import.Get(m, "id"))));
            // In mode 1 the single combined instance carries the category, family and type
            // parameters of the wall.
            if (mode == 1)
                Assert.Equal("Category Name=Walls\nFamily Name=Basic Wall\nType Name=Generic - 200mm\n", Util.Unescape(Import.Get(import.Of("instance").Single(), "params")));
        }

        /// <summary>
        /// One triangle with index list 0,1,2 and corners (0,0,0), (1,0,0), (0,1,0), zeroed UVs and
        /// three normals of (0,0,1).
        /// </summary>
        private static RevitMesh Triangle(string geometryId, string material) =>
            new RevitMesh(geometryId, material, new[] { 0, 1, 2 }, new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, new[] { 0, 1, 2 }, new float[6], new[] { 0, 1, 2 }, new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 });

        [Fact]
        public void CombineHelperGathersTheMeshesOfACombinedObjectWhereTheirElementsPlaceThem()
        {
            // This transform mirrors X and shifts the origin to x=10, so a point (x,y,z) goes to
            // (10-x, y, z).
            var mirror = Transform.Identity;
            mirror.BasisX = new XYZ(-1, 0, 0);
            mirror.Origin = new XYZ(10, 0, 0);
            var wall = new RevitElement { category = "Walls", familyType = "W" };
            wall.geometries.Add(new RevitGeometry { id = "a", transform = mirror });
            var door = new RevitElement { category = "Doors", familyType = "D" };
            door.geometries.Add(new RevitGeometry { id = "b", transform = Transform.Identity });

            // Three meshes: two for geometry "a" of the wall (Oak and Glass) and one for geometry
            // "b" of the door, giving one entry each.
            var data = CombineHelper.BuildCombineData(new[] { wall, door }, new[] { Triangle("a", "Oak"), Triangle("a", "Glass"), Triangle("b", "Oak") });

            Assert.Equal(3, data.Count);
            var walls = CombineHelper.GetTransformedMeshList(data, "Walls_Oak", Config.CombineOption.ByCategoryMaterial);
            // Traced through the mirror: (0,0,0)→(10,0,0), (1,0,0)→(9,0,0), (0,1,0)→(10,1,0).
            Assert.Equal(new double[] { 10, 0, 0, 9, 0, 0, 10, 1, 0 }, walls.Single().VertexArray);
            // The mirror reverses the winding, so the face indexes come back as 0,2,1.
            Assert.Equal(new[] { 0, 2, 1 }, walls.Single().FaceIdxArray);
            // By material, "Oak" gathers both Oak meshes, the wall's and the door's.
            Assert.Equal(2, CombineHelper.GetTransformedMeshList(data, "Oak", Config.CombineOption.ByMaterial).Count);
            // As one object, the name given is not used to narrow the list and all three meshes
            // are returned.
            Assert.Equal(3, CombineHelper.GetTransformedMeshList(data, "any", Config.CombineOption.AsOneObject).Count);
            Assert.Equal("D", CombineHelper.GetCombinedPlusInfo(data, "Doors", Config.CombineOption.ByCategory).FamilyType);
            // For a by-material object no element info is given back.
            Assert.Null(CombineHelper.GetCombinedPlusInfo(data, "Oak", Config.CombineOption.ByMaterial));
        }

        [Fact]
        public void LocalCoordinatesPutTheVerticesBackWhereTheModelHasThem()
        {
            var mesh = Util.TransformMesh(Triangle("a", "Oak"), Transform.CreateRotation(XYZ.BasisZ, System.Math.PI / 2), false);
            // A quarter turn about Z sends (1,0,0) to (0,1,0) and (0,1,0) to (-1,0,0); rounding to
            // nine places and adding 0.0 turns -0 and tiny leftovers into 0 so the arrays compare
            // equal.
            Assert.Equal(new double[] { 0, 0, 0, 0, 1, 0, -1, 0, 0 }, mesh.VertexArray.Select(v => System.Math.Round(v, 9) + 0.0));

            var coordinate = GeometryCoordinate.AjustCoordinate(new[] { mesh });
            // The expected floats are each vertex minus (-0.5,0.5,0), the centre of the triangle's
            // bounding box, e.g. (-1,0,0) becomes (-0.5,-0.5,0).
            float[] local = Util.ToFloatArray(mesh.VertexArray, mesh.NumberOfPoints, coordinate.origin_offset);

            Assert.Equal(new float[] { 0.5f, -0.5f, 0, 0.5f, 0.5f, 0, -0.5f, -0.5f, 0 }, local);
            // offset_trans maps a local point back to model coordinates: (-0.5,-0.5,0) returns to
            // (-1,0,0).
            Assert.Equal(new XYZ(-1, 0, 0).ToString(), coordinate.offset_trans.OfPoint(new XYZ(local[6], local[7], local[8])).ToString());
        }
    }
}
