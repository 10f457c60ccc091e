using System.Linq;
using Xunit;

namespace RevitConverter.Tests
{
    public class GeometryTests
    {
        [Fact]
        public void SampleGivesAnInstancePerElementAndSharesTheFamilyTypeGeometry()
        {
            var import = Import.Run("sample.model", "viewToUse=0\nunitScaleFator=1\nimportMaterial=1");

            Assert.Equal(0, import.ExitCode);
            Assert.Equal(new[] { "1", "2", "40", "41" }, import.Of("instance").Select(i => Import.Get(i, "name").Split('[')[1].TrimEnd(']')).OrderBy(n => n));
            Assert.Single(import.Of("mesh"), m => Import.Get(m, "id") == "[-1,30]");
            Assert.Equal(2, import.Of("geometry").Count(g => Import.Get(g, "sub") == "[-1,30]"));
            Assert.Contains(import.Of("asset"), a => Import.Get(a, "name") == "Concrete" && Import.Get(a, "definition") == "PrismGeneric");
        }
    }
}
