/*
 * Imports materials.model and checks the material records with and without material import. With
 * it, each used material becomes an asset record whose appearance properties appear as prop.*
 * fields and whose links name other asset records; without it, one record with only colour values
 * is left.
 */
using System.Linq;
using Xunit;

namespace RevitConverter.Tests
{
    public class MaterialTests
    {
        [Fact]
        public void EachUsedMaterialIsSentOnceWithItsAppearanceAssetReadByPropertyType()
        {
            var import = Import.Run("materials.model", "viewToUse=0\nimportMaterial=1");

            var painted = import.Of("asset").Single(a => Import.Get(a, "name") == "Painted");
            Assert.Equal("PrismMetal", Import.Get(painted, "definition"));
            Assert.Equal("PrismGeneric", Import.Get(import.Of("asset").Single(a => Import.Get(a, "name") == "Plain"), "definition"));
            Assert.Equal(4, import.Of("asset").Count());
            // Values of all prop.* fields except prop.modified, in print order, joined with '|';
            // splitting on the first '=' only keeps values that contain '=' whole, and empty
            // segments are props with empty values.
            Assert.Equal(
                "1|2|7|0.5|0.25|1.5|2||0.9|0.8|0.7|1||1|0|0|0|0|1|0|0|0|0|1|0|0|0|0|1||v 2|-9000000000|18000000000000000000|0.196850393700787|(1, 0.5, 0.25)|Connected to an Asset",
                string.Join("|", painted.Where(f => f.StartsWith("prop.") && !f.StartsWith("prop.modified=")).Select(f => f.Split(new[] { '=' }, 2)[1])));
            // prop.modified is kept out of the list above and checked only loosely.
            Assert.Contains("2026", Import.Get(painted, "prop.modified"));
            // A link.* field holds the name of another asset record, here the texture used for
            // metal_color.
            var texture = import.Of("asset").Single(a => Import.Get(a, "name") == Import.Get(painted, "link.metal_color"));
            Assert.Equal("metal.png", Import.Get(texture, "prop.unifiedbitmap_Bitmap"));
            Assert.Equal("0.5", Import.Get(import.Of("asset").Single(a => Import.Get(a, "definition") == "PrismLayered"), "prop.layer_weight"));
        }

        [Fact]
        public void WithoutMaterialsOnlyValidDiffuseColoursAreSent()
        {
            var import = Import.Run("materials.model", "viewToUse=0\nimportMaterial=0");

            // With material import off, only the Painted material is sent, with its diffuse
            // colour, glossiness and transparency.
            Assert.Equal("name=Painted diffuse=1,0,0 glossiness=50 transparency=0.25", string.Join(" ", import.Of("asset").Single().Skip(1)));
        }
    }
}
