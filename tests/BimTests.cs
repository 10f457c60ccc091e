/*
 * Imports bim.model with BIM data switched on and checks that the door instance's bim record
 * carries the door's parameters in a fixed order.
 */
using System.Linq;
using Xunit;

namespace RevitConverter.Tests
{
    public class BimTests
    {
        [Fact]
        public void EachInstanceCarriesItsPropertiesThenInstanceThenTypeParameters()
        {
            var import = Import.Run("bim.model", "viewToUse=0\nimportBIM=1");

            var door = import.Of("instance").Single(i => Import.Get(i, "name") == "Single Door 915x2134 [1]");
            // A bim record is tied to its instance by its "instance" field, which holds the
            // instance's "id".
            var bim = import.Of("bim").Single(b => Import.Get(b, "instance") == Import.Get(door, "id"));
            // The data field is escaped; once unescaped it holds one key=value per line, and
            // turning newlines into '|' gives one string to compare, so a missing final newline
            // shows up as a missing final '|'.
            Assert.Equal(
                "id=1|Category Name=Doors|Family Name=Single Door|Type Name=915x2134|Document=model|FlippedX=True|FlippedY=False|ToRoom Id=50|FromRoom Id=51|Room Id=50|" +
                "Comments=front door|Mark=7|Locked=no|Level=60|Width=3' 0\"|Fire Rated=yes|",
                Util.Unescape(Import.Get(bim, "data")).Replace('\n', '|'));
            // The newlines on both sides make this match a whole line of some bim record, not part
            // of a longer value.
            Assert.Contains(import.Of("bim"), b => Util.Unescape(Import.Get(b, "data")).Contains("\nIsSiteSubRegion=True\n"));
        }
    }
}
