/*
 * Checks how the converter starts: its argument and channel checks, which Revit engine it loads
 * for a file's version, what the preimport record reports, and how a missing engine or a "no"
 * answer to preimport ends the run. The last two theories call RceUtility's version checks
 * directly.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace RevitConverter.Tests
{
    public class StartTests
    {
        private static readonly string Converter = Path.Combine(Import.Root, "src/bin/Debug/net48/Revit_converter.exe");

        [Theory]
        [InlineData("1_x a.rvt project", "Invalid application arguments")]
        [InlineData("nochannel a.rvt project temp", "Invalid communication channel name,")]
        [InlineData("pid_x a.rvt project temp", "Invalid communication channel name syntax")]
        [InlineData("1_unserved a.rvt project temp", "Failed to open communication channel")]
        public void WrongArgumentsExitWithMinusOne(string arguments, string why)
        {
            var run = Import.Exec("mono", $"\"{Converter}\" {arguments}", Import.Registry);

            // Exit code -1 is seen as 255, since a process exit status on Unix is an unsigned
            // byte.
            Assert.Equal(255, run.Item1);
            // The reason is written to standard error.
            Assert.Contains(why, run.Item3);
        }

        [Theory]
        [InlineData(2021)]
        [InlineData(2022)]
        [InlineData(2023)]
        public void FileVersionFindsTheEngineUnderItsRegistryKey(int version)
        {
            // Each version gets its own registry holding only that version's engine.
            string registry = Import.Install(version);

            // The version in the build string picks the engine; viewToUse=-1 lets the run end once
            // views are offered.
            var import = Import.Run("sample.model", "viewToUse=-1", $"Autodesk Revit {version} (Build: {version - 2000}.1.0)", registry);

            Assert.Equal(0, import.ExitCode);
            Assert.Equal($"{version}", Import.Get(import.Of("preimport").Single(), "version"));
            Assert.Contains($"Loaded RCE at {registry}/RevitEngine{version}/Rx", import.Log);
        }

        [Fact]
        public void FileThatIsNoCompoundFileIsUnknownAndUsesTheDefaultEngine()
        {
            string folder = Import.NewFolder();
            // A plain text file is no compound file, so no version can be read from it.
            File.WriteAllText(Path.Combine(folder, "plain.rvt"), "not a compound file");

            var import = Import.Start(Path.Combine(folder, "plain.rvt"), "", Import.Registry, folder);

            // An unreadable file reports version Unknown and unsupported, and the 2024 engine is
            // loaded.
            Assert.Equal("upgrade=0 supported=0 file=plain.rvt version=Unknown delta=0", string.Join(" ", import.Of("preimport").Single().Skip(1)));
            Assert.Contains($"Loaded RCE at {Import.Registry}/RevitEngine2024/Rx", import.Log);
        }

        [Fact]
        public void UnregisteredVersionLoadsTheEngineHiveOf3dsMax()
        {
            string hive = Import.NewFolder();
            // The 2020 engine goes into the hive folder through a throwaway registry, so the
            // shared 2024 registry still has no 2020 entry.
            Import.Install(2020, Import.NewFolder(), hive);

            var import = Import.Run("sample.model", $"viewToUse=-1\nhivePath={hive}\nhiveVersion=20", "Autodesk Revit 2020 (Build: 20.0.0.377)");

            Assert.Equal(0, import.ExitCode);
            Assert.Single(import.Of("hive"));
            Assert.Equal("upgrade=0 supported=1 file=model.rvt version=2020 delta=1", string.Join(" ", import.Of("preimport").Single().Skip(1)));
            // The hive path is joined with a backslash in the log line.
            Assert.Contains($"Loaded RCE at {hive}\\Rx", import.Log);
        }

        [Theory]
        [InlineData("", "Error_RevitNotAvailable")]
        [InlineData("hivePath=/nonexistent\nhiveVersion=20", "Error_RCENotFound")]
        public void MissingEngineIsReportedTo3dsMax(string hive, string error)
        {
            var import = Import.Run("sample.model", hive, "Autodesk Revit 2020 (Build: 20.0.0.377)");

            Assert.Equal(255, import.ExitCode);
            Assert.Equal("message=" + error, import.Of("error").Single()[1]);
            Assert.Empty(import.Of("preimport"));
        }

        [Fact]
        public void NoToPreImportStopsBeforeTheModelOpens()
        {
            // preImport=no answers the preimport record with no.
            var import = Import.Run("sample.model", "preImport=no");

            Assert.Equal(255, import.ExitCode);
            Assert.Equal("upgrade=0 supported=1 file=model.rvt version=2024 delta=0", string.Join(" ", import.Of("preimport").Single().Skip(1)));
            Assert.Empty(import.Of("stage"));
            // The model is never opened: no stage records and no open logged.
            Assert.DoesNotContain("RevitAPI: opened", import.Log);
        }

        [Theory]
        [InlineData("2023", "2024", false)]
        [InlineData("2024", "2024", false)]
        [InlineData("2025", "2024", true)]
        [InlineData("Unknown", "2024", true)]
        public void NewerThanRceVersionComparesVersions(string fileVersion, string rceVersion, bool newer)
        {
            Assert.Equal(newer, RceUtility.IsNewerThanRceVersion(fileVersion, rceVersion));
        }

        [Theory]
        [InlineData("2017", true)]
        [InlineData("2024", true)]
        [InlineData("2016", false)]
        [InlineData("2025", false)]
        [InlineData("Unknown", false)]
        public void SupportedRceVersionsAre2017To2024(string version, bool supported)
        {
            Assert.Equal(supported, RceUtility.IsSupportedRceVersion(version));
        }
    }
}
