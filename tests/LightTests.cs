/*
 * Imports lights.model and checks light and RPC records: each light's transform, the IES file
 * written for its type under the project folder, and the RPC's type id and parameters. Each test
 * switches on only one of light or RPC import, and the other record kind must be absent.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace RevitConverter.Tests
{
    public class LightTests
    {
        /// <summary>
        /// The exact text the IES file written for the light type must hold.
        /// </summary>
        private const string Ies = "IESNA:LM-63-2002\nTILT=NONE\n1 1000 1 3 1 1 2 0 0 0\n1 1 120\n0 45 90\n0\n1000 800 0\n";

        [Fact]
        public void LightsAreSentWithTheirTransformAndTheIesFileOfTheirType()
        {
            var import = Import.Run("lights.model", "viewToUse=0\nimportLight=1");

            // The IES file is expected under sceneassets/photometric in the project folder.
            string ies = Path.Combine(import.Folder, "sceneassets", "photometric", "spot.ies");
            Assert.Equal(new[] { "Downlight D [1]", "Downlight D [2]", "Uplight U [4]" }, import.Of("light").Select(l => Import.Get(l, "name")).OrderBy(n => n));
            Assert.Equal("1,0,0,0,1,0,0,0,1,5,0,8.5", Import.Get(import.Of("light").Single(l => Import.Get(l, "name") == "Downlight D [2]"), "transform"));
            // The asset named "[-1,30]" points at that file by its full path.
            Assert.Equal(ies, Import.Get(import.Of("asset").Single(a => Import.Get(a, "name") == "[-1,30]"), "prop.lightProfileFileName"));
            Assert.Equal(Ies, File.ReadAllText(ies));
            Assert.Empty(import.Of("rpc"));
        }

        [Fact]
        public void IesFileOutsideTheFolderIsRefusedAndAnExistingOneIsKept()
        {
            // Start is called with a folder prepared beforehand, because Run would make a fresh
            // one and there would be no existing file to keep.
            string folder = Import.NewFolder();
            string ies = Path.Combine(folder, "sceneassets", "photometric", "spot.ies");
            Directory.CreateDirectory(Path.GetDirectoryName(ies));
            File.WriteAllText(ies, "kept");

            var import = Import.Start(Import.MakeRvt(folder, "lights", "lights.model"), "viewToUse=0\nimportLight=1", Import.Registry, folder);

            Assert.Equal("kept", File.ReadAllText(ies));
            Assert.Equal(ies, Import.Get(import.Of("asset").Single(a => Import.Get(a, "name") == "[-1,30]"), "prop.lightProfileFileName"));
            // The "[-1,32]" asset gets an empty profile name, and nothing is written beside
            // photometric as outside.ies.
            Assert.Equal("", Import.Get(import.Of("asset").Single(a => Import.Get(a, "name") == "[-1,32]"), "prop.lightProfileFileName"));
            Assert.False(File.Exists(Path.Combine(folder, "sceneassets", "outside.ies")));
        }

        [Theory]
        [InlineData("importRPC=1\nimportBIM=1", "id=3\nCategory Name=Entourage\nFamily Name=RPC Tree\nType Name=Oak\nDocument=lights\nRPCTypeId=Autodesk:RPC:Tree:Oak\nheight=6\n")]
        [InlineData("importRPC=1", "id=3\nCategory Name=Entourage\nFamily Name=RPC Tree\nType Name=Oak\n")]
        public void RpcIsSentWithItsTypeIdAndParameters(string options, string parameters)
        {
            string folder = Import.NewFolder();
            var import = Import.Start(Import.MakeRvt(folder, "lights", "lights.model"), "viewToUse=0\n" + options, Import.Registry, folder);

            var rpc = import.Of("rpc").Single();
            // A quarter turn about Z prints tiny values in E- notation where 0 is expected, so
            // these are read as 0 before comparing.
            Assert.Equal("0,1,0,-1,0,0,0,0,1,10,10,0", string.Join(",", Import.Get(rpc, "transform").Split(',').Select(n => n.Contains("E-") ? "0" : n)));
            Assert.Equal("Autodesk:RPC:Tree:Oak", Import.Get(rpc, "type"));
            Assert.Equal("height:6", Import.Get(rpc, "param"));
            Assert.Equal(parameters, Util.Unescape(Import.Get(rpc, "params")));
            Assert.Empty(import.Of("light"));
        }
    }
}
