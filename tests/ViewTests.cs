/*
 * Checks how the converter picks and sets up a 3D view: which views it offers, the error for a
 * model without one, the detail level and section box applied to the chosen view, and the section
 * box inclusion test of Util. The last theory calls Util.TestInclusion directly.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace RevitConverter.Tests
{
    public class ViewTests
    {
        [Fact]
        public void PrintableNonTemplate3DViewsAreOfferedAndMinusOneEndsTheImport()
        {
            var import = Import.Run("views.model", "viewToUse=-1");

            Assert.Equal(0, import.ExitCode);
            // Only the "Boxed" and "Locked" views are offered.
            Assert.Equal(new[] { "Boxed", "Locked" }, Import.All(import.Of("options").Single(), "view"));
            Assert.Empty(import.Of("instance"));
            Assert.DoesNotContain(import.Of("stage"), s => s[1] == "message=Stage_Import");
        }

        [Fact]
        public void ModelWithoutSuchViewGivesViewNotFound()
        {
            // The model text is given inline: one template view and nothing else.
            var import = Import.Run("view 100 name=Template template=1", "viewToUse=0");

            Assert.Equal(255, import.ExitCode);
            Assert.Equal("message=Error_ViewNotFound", import.Of("error").Single()[1]);
        }

        /// <summary>
        /// Each case gives the options, the end of the first table's subtransform, which is its
        /// origin, and the number of instances expected.
        /// </summary>
        [Theory]
        [InlineData("viewToUse=0\nviewDetail=1\nimportFullScene=1", ",1,1,1", 3)]
        [InlineData("viewToUse=1\nviewDetail=1\nimportFullScene=1", ",1,1,0", 3)]
        [InlineData("viewToUse=0\nimportFullScene=0", ",1,1,0", 2)]
        public void ViewSetUpPicksTheDetailLevelAndTheSectionBox(string options, string firstTableCentre, int instances)
        {
            var import = Import.Run("views.model", "unitScaleFator=1\n" + options);

            Assert.Equal(0, import.ExitCode);
            Assert.Equal(instances, import.Of("instance").Count());
            Assert.EndsWith(firstTableCentre, Import.Get(import.Of("geometry").Single(g => Import.Get(g, "subname") == "Table T [1]"), "subtransform"));
            // Only view 1 logs that its detail level cannot be changed.
            Assert.Equal(options.StartsWith("viewToUse=1"), import.Log.Contains("Cannot modify Revit View detail level setting"));
        }

        [Fact]
        public void ElementCrossingTheSectionBoxDoesNotShareItsSymbolGeometry()
        {
            // Without the full scene the section box applies, so the table it crosses gets a mesh
            // of its own instead of the shared "[-1,30]".
            var import = Import.Run("views.model", "viewToUse=0\nimportFullScene=0");

            var crossing = import.Of("geometry").Single(g => Import.Get(g, "subname") == "Table T [2]");
            Assert.NotEqual("[-1,30]", Import.Get(crossing, "sub"));
            Assert.Single(import.Of("mesh"), m => Import.Get(m, "id") == Import.Get(crossing, "sub"));
        }

        [Theory]
        [InlineData(0, 0, 0, 1, 1, 1, 0, true)]
        [InlineData(5, 0, 0, 7, 1, 1, 0, false)]
        [InlineData(9, 9, 9, 10, 10, 10, 0, false)]
        [InlineData(-5, 0, 0, -4, 1, 1, 180, true)]
        public void InclusionTestsTheBoxWhollyInsideTheSectionBox(double x0, double y0, double z0, double x1, double y1, double z1, double rotation, bool inside)
        {
            var sectionBox = new BoundingBoxXYZ { Min = new XYZ(-1, -1, -1), Max = new XYZ(6, 6, 6) };
            sectionBox.Transform = Transform.CreateRotation(XYZ.BasisZ, rotation * System.Math.PI / 180);
            var box = new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) };

            Assert.Equal(inside, Util.TestInclusion(box, sectionBox));
            // A null box always counts as included.
            Assert.True(Util.TestInclusion(null, sectionBox));
        }
    }
}
